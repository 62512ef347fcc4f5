/*
 * Checks rules that need no Ixtano server: how many attempts SafeExecute makes when no response
 * comes, which fields decide ProductDto equality, and reading IxtanoConfig from XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Models;
using RestSharp;
using Serilog.Core;
using Xunit;

namespace Clients.Ixtano.Tests
{
    /// <summary>
    /// Правила, которым служба не нужна
    /// </summary>
    public sealed class OfflineTests
    {
        [Fact]
        public void SafeExecute_RetriesWhileNoResponseComes_AndExecuteDoesNotThrow()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connections = 0;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var socket = await listener.AcceptSocketAsync();
                    Interlocked.Increment(ref connections);
                    // Closing each accepted connection at once means no HTTP response ever comes,
                    // so every request ends with status 0 and an exception.
                    socket.Close();
                }
            });
            var client = new RestClient($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

            Assert.NotNull(client.Execute(new RestRequest("/api/v1/settings"), Logger.None).ErrorException);
            // One plain Execute measures how many connections a single request opens, so the
            // counts below are multiples of it rather than fixed numbers.
            var perRequest = connections;

            var response = client.SafeExecute<SettingData>(new RestRequest("/api/v1/settings"), Logger.None, retryCount: 2, sleepSeconds: 0);
            // With retryCount 2 three attempts are expected: for one connection per request, 1
            // from Execute plus 3 gives 4.
            Assert.Equal(4 * perRequest, connections);
            Assert.Equal(0, (int)response.StatusCode);
            Assert.NotNull(response.ErrorException);

            Assert.Equal(0, (int)client.SafeExecute(new RestRequest("/api/v1/settings"), Logger.None, retryCount: 1, sleepSeconds: 0).StatusCode);
            // With retryCount 1 two attempts are expected, taking the count from 4 to 6
            // connections per request.
            Assert.Equal(6 * perRequest, connections);
            listener.Stop();
        }

        [Fact]
        public void EqualProducts_Collapse()
        {
            var product = new Product { Name = "Пицца", ClassCode = "10202001001000000", PackageCode = "1501234", Barcode = "1" };
            var sameWithOtherBarcode = new Product { Name = "Пицца", ClassCode = "10202001001000000", PackageCode = "1501234", Barcode = "2" };
            var otherIkpu = new Product { Name = "Пицца", ClassCode = "02202001001000000", PackageCode = "1501234" };

            // The first two differ only in Barcode and collapse into one, while a different
            // ClassCode keeps otherIkpu apart, giving 2.
            Assert.Equal(2, new HashSet<ProductDto> { new(product), new(sameWithOtherBarcode), new(otherIkpu) }.Count);
        }

        [Fact]
        public void Config_IsReadFromXml()
        {
            var xml = "<IxtanoConfig><OrganizationUrl>http://127.0.0.1:5080</OrganizationUrl><MenuToken>menu-token</MenuToken><TerminalId>terminal</TerminalId></IxtanoConfig>";

            // XML element names are the property names, unlike the snake_case keys of the JSON
            // config.
            var config = (IxtanoConfig)new XmlSerializer(typeof(IxtanoConfig)).Deserialize(new StringReader(xml));

            Assert.Equal(("http://127.0.0.1:5080", "menu-token", "terminal"), (config.OrganizationUrl, config.MenuToken, config.TerminalId));
        }
    }
}
