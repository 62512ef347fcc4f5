// Stand-in for the Ixtano menu and organization services, for running this library here; not the real service.
// It serves, from a JSON data file held in memory, only what Clients.Ixtano calls, and a Pusher-protocol WebSocket.
// Start: dotnet run --project stubs/IxtanoServer -- --urls http://127.0.0.1:5080 data.json (the data path is relative to stubs/IxtanoServer)
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

await new IxtanoServer(args).App.RunAsync();

public sealed class IxtanoServer
{
    private readonly JsonObject _data;
    private readonly string _appKey;
    private readonly ConcurrentDictionary<Subscriber, byte> _subscribers = new();

    public WebApplication App { get; }

    /// <summary>
    /// Ссылки на фискальные чеки по ИД заказа
    /// </summary>
    public ConcurrentDictionary<Guid, string> Cheques { get; } = new();

    /// <param name="args">Аргументы хоста (например --urls), последним путь к файлу данных</param>
    public IxtanoServer(string[] args)
    {
        _data = JsonNode.Parse(File.ReadAllText(args[^1]))!.AsObject();
        _appKey = (string)_data["appKey"]!;
        var menuToken = "Bearer " + _data["menuToken"];
        var organizationToken = "Bearer " + _data["organizationToken"];

        App = WebApplication.CreateBuilder(args[..^1]).Build();
        App.UseWebSockets();
        App.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var token = path.StartsWith("/api/v2/products") || path.StartsWith("/api/v1/orders") ? menuToken : organizationToken;
            if (path.StartsWith("/api/") && context.Request.Headers.Authorization != token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next();
        });

        App.MapGet("/api/v2/products", () => Success(_data["products"]));
        App.MapPost("/api/v1/orders/fiscal/webhook", (JsonObject cheque) =>
        {
            var orderId = Guid.Parse((string)cheque["iikoOrderId"]!);
            Cheques[orderId] = (string)cheque["fiscalUrl"]!;
            Console.WriteLine($"Fiscal cheque of order {orderId}: {Cheques[orderId]}");
            return Success(null);
        });
        App.MapGet("/api/v1/organizations", () => Success(_data["organizations"]));
        App.MapPut("/api/v1/organizations/{iikoId}", async (string iikoId, JsonObject organization) =>
        {
            var organizations = _data["organizations"]!.AsArray();
            lock (_data)
            {
                var index = organizations.ToList().FindIndex(item => string.Equals((string?)item!["iikoId"], iikoId, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    return Results.NotFound();
                }

                organizations[index] = organization;
            }

            var channel = "private-organization-fiscal-" + iikoId;
            var update = new JsonObject
            {
                ["event"] = "App\\Events\\OrganizationFiscalsUpdated",
                ["channel"] = channel,
                ["data"] = new JsonObject { ["iikoId"] = iikoId, ["organizationFiscalTimes"] = organization.DeepClone() }
            };
            foreach (var subscriber in _subscribers.Keys.Where(item => item.Channels.Contains(channel)))
            {
                await subscriber.Send(update);
            }

            return Success(null);
        });
        App.MapGet("/api/v1/settings", () => Success(_data["settings"]));
        App.MapGet("/api/v1/ws/url", (HttpRequest request) => Success($"ws://{request.Host}/app/{_appKey}"));
        App.MapPost("/api/v1/ws/auth", (JsonObject auth) => Success(Sign((string)auth["socketId"]!, (string)auth["channelName"]!)));
        App.Map("/app/{key}", async (HttpContext context, string key) =>
        {
            if (key != _appKey || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            var subscriber = new Subscriber(await context.WebSockets.AcceptWebSocketAsync());
            _subscribers[subscriber] = 0;
            try
            {
                await Serve(subscriber);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _subscribers.TryRemove(subscriber, out _);
            }
        });
    }

    /// <summary>
    /// Оборвать все WebSocket-соединения, как при потере связи
    /// </summary>
    public void DropConnections()
    {
        foreach (var subscriber in _subscribers.Keys)
        {
            _subscribers.TryRemove(subscriber, out _);
            subscriber.Socket.Abort();
        }
    }

    /// <summary>
    /// Ответ службы: {"success":true,"status":200,"data":...}; строка отдаётся как {"value":...}
    /// </summary>
    private IResult Success(object? data)
    {
        lock (_data)
        {
            var value = data is string text ? new JsonObject { ["value"] = text } : (data as JsonNode)?.DeepClone();
            var body = new JsonObject { ["success"] = true, ["status"] = 200, ["data"] = value };
            return Results.Content(body.ToJsonString(), "application/json");
        }
    }

    /// <summary>
    /// Подпись канала по протоколу Pusher: key:hex(HMAC-SHA256(socketId:channel))
    /// </summary>
    private string Sign(string socketId, string channel)
    {
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes((string)_data["appSecret"]!), Encoding.UTF8.GetBytes(socketId + ":" + channel));
        return _appKey + ":" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    private async Task Serve(Subscriber subscriber)
    {
        var socketId = $"{Random.Shared.Next(1000, 9999)}.{Random.Shared.Next(100000, 999999)}";
        var established = new JsonObject { ["socket_id"] = socketId, ["activity_timeout"] = 120 };
        await subscriber.Send(new JsonObject { ["event"] = "pusher:connection_established", ["data"] = established.ToJsonString() });

        while (await subscriber.Receive() is { } message)
        {
            // Only pusher:subscribe is handled in this stub, so pusher:ping gets no pusher:pong
            // and pusher:unsubscribe leaves the channel subscribed, unlike a Pusher server, which
            // answers pings with pongs and drops a channel on unsubscribe.
            if ((string?)message["event"] != "pusher:subscribe")
            {
                continue;
            }

            var channel = (string)message["data"]!["channel"]!;
            if ((string?)message["data"]!["auth"] == Sign(socketId, channel))
            {
                subscriber.Channels.Add(channel);
                await subscriber.Send(new JsonObject { ["event"] = "pusher_internal:subscription_succeeded", ["channel"] = channel });
            }
            else
            {
                var error = new JsonObject { ["message"] = "Invalid signature for channel " + channel, ["code"] = 4009 };
                await subscriber.Send(new JsonObject { ["event"] = "pusher:error", ["data"] = error });
            }
        }
    }

    private sealed class Subscriber(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);

        public ConcurrentBag<string> Channels { get; } = new();

        public WebSocket Socket => socket;

        public async Task Send(JsonObject message)
        {
            await _sending.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sending.Release();
            }
        }

        /// <summary>
        /// Следующее текстовое сообщение, null когда клиент закрыл соединение
        /// </summary>
        public async Task<JsonObject?> Receive()
        {
            var buffer = new byte[4096];
            using var text = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                text.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            return result.MessageType == WebSocketMessageType.Close ? null : JsonNode.Parse(text.ToArray())?.AsObject();
        }
    }
}
