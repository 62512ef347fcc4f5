/*
 * Runs the clients against an in-process IxtanoServer that xUnit starts before each test and
 * disposes after it, bound to a free port whose URL is read back once the host has started. Config
 * points both the menu and the organization URL at that server, and a token argument replaces both
 * tokens so tests can provoke 401 answers. Tests check client results against the server's data
 * file and, where a call changes state, against the server itself (Cheques, pushed WebSocket
 * updates, DropConnections).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Clients.Ixtano.Clients;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using RestSharp;
using Serilog.Core;
using Xunit;

namespace Clients.Ixtano.Tests
{
    /// <summary>
    /// Задачи клиентов через стенд служб Ixtano (stubs/IxtanoServer), свой на каждый тест
    /// </summary>
    public sealed class IxtanoClientsTests : IAsyncLifetime
    {
        /// <summary>
        /// Used as terminal_id in the config and as the iikoId the WebSocket test updates;
        /// GetOrganization() with no argument is expected to return this organization.
        /// </summary>
        private const string TerminalId = "0b9b7c2e-5f3a-4c1d-9e8f-1a2b3c4d5e6f";
        private const string OtherOrganizationId = "7d6c5b4a-3e2f-4a1b-8c9d-0e1f2a3b4c5d";
        private static readonly Guid Margherita = Guid.Parse("a1b2c3d4-0001-4000-8000-000000000001");
        private static readonly Guid Lemonade = Guid.Parse("a1b2c3d4-0003-4000-8000-000000000003");

        /// <summary>
        /// Port 0 lets the OS pick a free port; the server takes the data path as its last argument
        /// and passes the rest to the web host.
        /// </summary>
        private readonly IxtanoServer _server = new(new[] { "--urls", "http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data.json") });
        private string _url;

        public async Task InitializeAsync()
        {
            await _server.App.StartAsync();
            // Only after StartAsync does Urls hold the bound address with the real port.
            _url = _server.App.Urls.First();
        }

        public Task DisposeAsync()
        {
            return _server.App.DisposeAsync().AsTask();
        }

        /// <summary>
        /// Настройки, как их читает хост из JSON
        /// </summary>
        private IxtanoConfig Config(string token = null)
        {
            // A null token keeps the tokens the tests treat as valid; any other value is sent to
            // both services, which then answer 401.
            return JsonConvert.DeserializeObject<IxtanoConfig>(JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["organization_url"] = _url,
                ["organization_token"] = token ?? "organization-token",
                ["menu_url"] = _url,
                ["menu_token"] = token ?? "menu-token",
                ["terminal_id"] = TerminalId
            }));
        }

        private static IAppCache NewCache()
        {
            // Each client gets its own memory cache, so an answer cached by one client is never
            // seen by another in the same test.
            return new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
        }

        private MenuItemsClient Menu(string token = null) => new(Config(token), Logger.None, NewCache());

        private OrganizationClient Organizations(string token = null) => new(Config(token), Logger.None, NewCache());

        [Fact]
        public void Menu_IsTheServiceProducts()
        {
            var menu = Menu().GetMenuItems().ToList();

            Assert.Equal(3, menu.Count);
            var margherita = Assert.Single(menu, item => item.Id == Margherita);
            Assert.Equal(("Пицца Маргарита", "10202001001000000", "1501234", "4780000000011"),
                (margherita.Name, margherita.Ikpu, margherita.PackageCode, margherita.Barcode));
        }

        [Fact]
        public void GetProduct_FindsMenuProductsById()
        {
            var client = Menu();

            Assert.Equal("Лимонад 0,5 л", client.GetProduct(Lemonade).Name);
            Assert.Null(client.GetProduct(Guid.NewGuid()));
            // The list overload drops unknown ids and its order is not relied on; sorted by Guid,
            // a1b2c3d4-0001-... comes before a1b2c3d4-0003-..., giving Margherita then Lemonade.
            Assert.Equal(new[] { Margherita, Lemonade },
                client.GetProduct(new List<Guid> { Lemonade, Guid.NewGuid(), Margherita }).Select(item => item.Id).OrderBy(id => id));
        }

        [Fact]
        public void SaveFiscalCheque_IsKeptByTheService()
        {
            var orderId = Guid.NewGuid();

            Assert.True(Menu().SaveFiscalCheque(orderId, "https://ofd.example/check?t=1"));
            // The server stores fiscalUrl under the order id it receives, so this proves the
            // request reached it with the right body.
            Assert.Equal("https://ofd.example/check?t=1", _server.Cheques[orderId]);
        }

        [Fact]
        public void Organizations_AndThisTerminalsOrganization()
        {
            var client = Organizations();

            // The order follows the organizations array of the server's data.
            Assert.Equal(new[] { Guid.Parse(TerminalId), Guid.Parse(OtherOrganizationId) }, client.GetOrganizations().Select(item => item.Id));
            var organization = client.GetOrganization();
            Assert.Equal(("Пиццерия Пример, Центр", "301234567", "Ташкент, ул. Примерная, 1"),
                (organization.Name, organization.Inn, organization.Address));
            Assert.Equal(new[] { "10:00-23:00" }, organization.DeliveryFiscalTimes.Friday);
            Assert.Equal(new[] { "11:00-21:00" }, organization.DeliveryFiscalTimes.Sunday);
            Assert.Equal(new[] { "09:00-23:00" }, organization.DineInFiscalTimes.Monday);
            // A day with no hours is expected as an empty collection, not null.
            Assert.Empty(client.GetOrganization(OtherOrganizationId).PickUpFiscalTimes.Saturday);
        }

        [Fact]
        public void GetQrCodeValue_IsTheChequeQrSetting()
        {
            Assert.Equal("https://ofd.example/check?t=", Organizations().GetQrCodeValue());
        }

        [Fact]
        public void WebSocketAddress_AndChannelSignature()
        {
            var client = Organizations();
            var secret = Encoding.UTF8.GetBytes("ixtano-app-secret");
            // Computed independently of both client and server: lower-case hex of HMAC-SHA256 over
            // "socketId:channel" keyed by the app secret, prefixed with "key:".
            var signature = Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes("123.456:private-channel"))).ToLowerInvariant();

            Assert.Equal(_url.Replace("http:", "ws:") + "/app/ixtano-app-key", client.GetWebSocketAddress());
            Assert.Equal("ixtano-app-key:" + signature, client.GetWebSocketAuth("123.456", "private-channel"));
        }

        [Fact]
        public void WrongToken_GivesEmptyAnswers()
        {
            // With a wrong token every request gets 401, and the clients are expected to return
            // empty results, false or an empty string rather than throw.
            Assert.Empty(Menu("wrong").GetMenuItems());
            Assert.False(Menu("wrong").SaveFiscalCheque(Guid.NewGuid(), "https://ofd.example/check?t=1"));
            Assert.Empty(Organizations("wrong").GetOrganizations());
            Assert.Equal(string.Empty, Organizations("wrong").GetQrCodeValue());
        }

        [Fact]
        public void CachedExecute_KeepsSuccessUnderItsKey_AndDropsFailure()
        {
            var cache = NewCache();

            // Both calls share one cache: the successful response must be stored under its key as
            // the very instance returned, while the failed one must not be stored at all.
            var response = Organizations().RestClient.CachedExecute<SettingData>(new RestRequest("/api/v1/settings"), Logger.None, cache, "settings", TimeSpan.FromMinutes(1));
            var failed = Organizations("wrong").RestClient.CachedExecute<SettingData>(new RestRequest("/api/v1/settings"), Logger.None, cache, "failed");

            Assert.Same(response, cache.Get<RestResponse<SettingData>>("settings"));
            Assert.False(failed.IsSuccessful);
            Assert.Null(cache.Get<RestResponse<SettingData>>("failed"));
        }

        [Fact]
        public async Task WebSocket_HandsTheChangedOrganizationToSubscribers()
        {
            var cache = NewCache();
            var client = new WebSocketOrganizationClient(new OrganizationClient(Config(), Logger.None, cache), cache, Logger.None, Config());
            // Both are replaced by each Change call, and the handler completes only on an update
            // carrying the expected name, so a late update from an earlier change cannot satisfy a
            // later wait.
            TaskCompletionSource<OrganizationDto> received = null;
            string expected = null;
            client.GetChangeOrganizationSetting().Subscribe(organization =>
            {
                if (organization.Name == expected)
                {
                    received.TrySetResult(organization);
                }
            });
            client.Start();

            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("Authorization", "Bearer organization-token");
            async Task<OrganizationDto> Change(string name)
            {
                expected = name;
                received = new TaskCompletionSource<OrganizationDto>();
                // The server replaces the whole stored organization with this body and pushes it
                // back to channel subscribers, so the received organization has only these fields.
                var change = $"{{\"iikoId\":\"{TerminalId}\",\"name\":\"{name}\",\"dineInFiscalTimes\":{{\"monday\":[\"08:00-20:00\"]}}}}";
                // The server pushes only to sockets already subscribed to the channel, so the PUT
                // is repeated up to 50 times at 200 ms intervals (about 10 s) until the client has
                // subscribed and an update arrives.
                for (var attempt = 0; attempt < 50 && !received.Task.IsCompleted; attempt++)
                {
                    (await http.PutAsync($"{_url}/api/v1/organizations/{TerminalId}", new StringContent(change, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
                    await Task.WhenAny(received.Task, Task.Delay(200));
                }

                // Throws TimeoutException if nothing arrived within 5 s after the retries ran out.
                return await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }

            var changed = await Change("Changed");
            Assert.Equal("Changed", changed.Name);
            Assert.Equal(new[] { "08:00-20:00" }, changed.DineInFiscalTimes.Monday);

            // после обрыва связи клиент переподключается, и изменения снова доходят до подписчиков
            _server.DropConnections();
            // The retry loop in Change also gives the client time to reconnect and resubscribe
            // before an update can arrive.
            Assert.Equal("Reconnected", (await Change("Reconnected")).Name);
        }

        [Fact]
        public async Task WebSocket_FailedStartGoesToOnError()
        {
            var cache = NewCache();
            // With the wrong token the requests for the WebSocket URL and channel auth get 401,
            // and the test expects this failed start to reach OnError within 10 s.
            var client = new WebSocketOrganizationClient(new OrganizationClient(Config("wrong"), Logger.None, cache), cache, Logger.None, Config("wrong"));
            var failed = new TaskCompletionSource<Exception>();
            client.GetChangeOrganizationSetting().Subscribe(_ => { }, error => failed.TrySetResult(error));

            client.Start();

            Assert.NotNull(await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
