/*
 * Keeps a WebSocket subscription to organization-setting changes and republishes fresh
 * organization data through an Rx subject. Start runs StartClient on the thread pool, which
 * resolves the socket address, opens the client and routes each text frame through
 * ReadResponseMessage to a handler looked up by event type. A connection event answers with a
 * subscribe message for the terminal's private channel, authorized through the organization
 * client. An update event removes the cached entry under CacheKey and pushes a freshly fetched
 * organization to subscribers. Startup failures reach subscribers as OnError, and an exit or
 * user-initiated disconnect completes the subject.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Clients.Ixtano.Models.WebSocket;
using LazyCache;
using Newtonsoft.Json;
using Serilog;
using Websocket.Client;

namespace Clients.Ixtano.Clients;

public class WebSocketOrganizationClient : IWebSocketClient
{
    private readonly ISubject<OrganizationDto> _organizationObserver;
    private readonly IOrganizationClient _client;
    private readonly IIxtanoConfig _config;
    private readonly IAppCache _cache;
    private readonly ILogger _logger;
    private const string CacheKey = "IxtanoOrganization";
    /// <summary>
    /// Subscribe and IsSubscribe map to no-ops so those frames are accepted without action; any
    /// event missing from this table makes ReadResponseMessage throw.
    /// </summary>
    private readonly Dictionary<EventType, EventHandler> _eventHandlers;

    /// <summary>
    /// Null until StartClient assigns it, and ConnectionEvent sends through it.
    /// </summary>
    private WebsocketClient _webSocket;

    public WebSocketOrganizationClient(IOrganizationClient client,
        IAppCache cache,
        ILogger logger, IIxtanoConfig config)
    {
        _client = client;
        _cache = cache;
        _logger = logger;
        _config = config;
        _organizationObserver = new Subject<OrganizationDto>();

        _eventHandlers = new Dictionary<EventType, EventHandler>
        {
            { EventType.Connection, ConnectionEvent },
            { EventType.Subscribe, _ => { } },
            { EventType.Update, UpdateEvent },
            { EventType.Error, ErrorEvent },
            { EventType.IsSubscribe, _ => { } }
        };

        // Logs the socket's running state every five minutes; before start the value prints empty
        // because of the null-conditional.
        Observable.Interval(TimeSpan.FromMinutes(5)).Subscribe(_ =>
        {
            _logger.Information($"Status connect websocket: {_webSocket?.IsRunning}");
        });
    }

    private void ErrorEvent(object? message)
    {
        _logger?.Information(message.ToString());
    }

    private void UpdateEvent(object? message)
    {
        // The cache entry is dropped before GetOrganization is called, then the result goes to
        // every subscriber.
        _cache.Remove(CacheKey);
        _organizationObserver.OnNext(_client.GetOrganization(_config.TerminalId));
    }

    private delegate void EventHandler(object? message);

    private void ConnectionEvent(object? message)
    {
        // Only SocketId is read from the connection payload; it is needed to request channel
        // authorization.
        var jsonData = JsonConvert.DeserializeObject<WsConnectData>(message.ToString()!);

        // One channel per terminal: a terminal id T gives "private-organization-fiscal-T".
        var channelName = "private-organization-fiscal-" + _config.TerminalId;

        var request = new WsMessage
        {
            Event = EventType.Subscribe,
            Data = new WsSubscribeData
            {
                Channel = channelName,
                Auth = _client.GetWebSocketAuth(jsonData.SocketId, channelName)
            }
        };
        _webSocket.Send(JsonConvert.SerializeObject(request));
    }

    private async Task StartClient()
    {
        try
        {
            // A null address raises an exception that the catch turns into OnError, so the socket
            // is never created.
            var uriAddress = _client.GetWebSocketAddress() ??
                             throw new ArgumentException("Не удалось получить адрес для подключения к WebSocket");
            _client.GetOrganizations();
            _webSocket = new WebsocketClient(new Uri(uriAddress))
            {
                Name = "OrganizationClient",
                ReconnectTimeout = TimeSpan.FromMinutes(60)
            };

            _webSocket.ReconnectionHappened.Subscribe(type =>
            {
                _logger.Information($"WebSocket client reconnect, type: {type}");
            });
            // Handlers are attached before Start so no early frame or event is missed.
            _webSocket.DisconnectionHappened.Subscribe(Disconnect);

            _webSocket.MessageReceived.Subscribe(ReadResponseMessage);
            _webSocket.Start();
        }
        catch (Exception e)
        {
            _organizationObserver.OnError(e);
        }
    }

    private void Disconnect(DisconnectionInfo info)
    {
        if (info.Exception != null)
        {
            var socketException = info.Exception as WebSocketException;
            if (socketException?.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
            {
                _logger?.Information("Произошёл разрыв WebSocket соединения c сервером: " + socketException.Message);
            }
            else
            {
                _logger?.Information(info.Exception,
                    "Произошёл разрыв WebSocket соединения c сервером: " + info.Exception.Message);
            }
        }
        else
        {
            _logger?.Information("Соединение с сервером было успешно остановлено");
        }

        // Only a deliberate exit or stop completes the subject; other disconnect types leave it
        // open while the library reconnects.
        if (info.Type is DisconnectionType.Exit or DisconnectionType.ByUser)
        {
            _organizationObserver.OnCompleted();
        }
    }

    private void ReadResponseMessage(ResponseMessage msg)
    {
        _logger?.Information($"WebSocket receive message: {msg}");
        // Binary frames are ignored after being logged.
        if (msg.MessageType != WebSocketMessageType.Text)
            return;

        var message = JsonConvert.DeserializeObject<WsMessage>(msg.Text);
        // Event types absent from the handler table throw ArgumentException.
        if (_eventHandlers.ContainsKey(message.Event))
        {
            _eventHandlers[message.Event](message.Data);
        }
        else
        {
            throw new ArgumentException($"Not fount event: {message.Event}");
        }
    }

    /// <summary>
    /// Returns the same subject every time, so all callers share one stream.
    /// </summary>
    public ISubject<OrganizationDto> GetChangeOrganizationSetting()
    {
        return _organizationObserver;
    }
    
    public void Start()
    {
        // Fire-and-forget: returns at once, and startup errors arrive only through the subject.
        Task.Run(StartClient);
    }
}
