/*
 * Reads organization data and settings from the Ixtano organization API and fetches WebSocket
 * connection details. GetOrganizations loads the list through CachedExecute under one fixed key,
 * and both GetOrganization overloads filter that list. The parameterless overload filters by the
 * terminal ID from the config. GetQrCodeValue caches the settings response under its own key,
 * while the two WebSocket methods call the server every time. Failures mostly become empty
 * results, but the WebSocket methods have no try/catch, so their exceptions reach the caller.
 */
using Clients.Ixtano.Base;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Clients.Ixtano.Models.WebSocket;
using LazyCache;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using Method = RestSharp.Method;

namespace Clients.Ixtano.Clients
{
    public class OrganizationClient : BaseClient, IOrganizationClient
    {
        /// <summary>
        ///     Идентификатор организации закрепленный за данным терминалом
        /// </summary>
        private readonly string _organizationId;

        /// <summary>
        ///     Ключ кэша
        /// </summary>
        private readonly string _cacheKey;

        /// <summary>
        ///     Создает новый экземпляр объекта "<see cref="OrganizationClient" />"
        /// </summary>
        public OrganizationClient(IIxtanoConfig ixtanoConfig, ILogger logger, IAppCache appCache)
            : base(ixtanoConfig.OrganizationToken, ixtanoConfig.OrganizationUrl, logger, appCache)
        {
            // The terminal ID from the config is the value later matched against organization IDs.
            _organizationId = ixtanoConfig.TerminalId;
            // The key is fixed, so every instance sharing one IAppCache reads the same cached
            // organization list.
            _cacheKey = "IxtanoOrganization";
        }

        public IEnumerable<OrganizationDto> GetOrganizations()
        {
            try
            {
                // This 30-second per-request timeout replaces the client's 90-second default.
                var request = new RestRequest("/api/v1/organizations")
                {
                    Timeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds
                };

                // The organization list is cached under _cacheKey with a lifetime of one day.
                var response = RestClient.CachedExecute<OrganizationData>(request, Logger, AppCache, _cacheKey, TimeSpan.FromDays(1));

                if (!response.IsSuccessful)
                {
                    // This exception lands in the catch below, which logs it and returns an empty
                    // sequence, so callers cannot tell a failure from having no organizations.
                    throw new HttpRequestException(response.Content);
                }

                var result = response?.Data;
                // If Data is null, for example after a failed parse, this line throws and the
                // catch below returns empty.
                if (result.Success)
                {
                    // Select is lazy, so new OrganizationDto objects are built every time the
                    // result is enumerated.
                    return result.Organizations.Select(item =>
                    {
                        return new OrganizationDto(item);
                    });
                }

                return Enumerable.Empty<OrganizationDto>();
            }
            catch (Exception ex)
            {
                Logger.Warning("При попытке получить данные организации из службы Galritor, произошел сбой: {ErrorMessage}", ex.Message);
                return Enumerable.Empty<OrganizationDto>();
            }
        }

        public string GetWebSocketAddress()
        {
            var request = new RestRequest("/api/v1/ws/url")
            {
                Timeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds
            };

            var response = RestClient.Execute<Response>(request, Logger);

            if (response.IsSuccessful)
            {
                if (!response.Data.Success)
                {
                    return string.Empty;
                }
                else
                {
                    return response.Data.Data.Value.Replace("http:", "wss:");
                }
            }

            return string.Empty;
        }

        public string GetWebSocketAuth(string sessionId, string chanelName)
        {
            var request = new RestRequest("/api/v1/ws/auth", Method.Post)
            {
                Timeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds,
                RequestFormat = DataFormat.Json
            };

            // The channel name and socket ID are sent as JSON, and the server's Data.Value is
            // returned as the auth string.
            request.AddJsonBody(new Request()
            {
                ChanelName = chanelName,
                SocketId = sessionId
            });

            var response = RestClient.Execute<Response>(request, Logger);

            if (response.IsSuccessful)
            {
                if (!response.Data.Success)
                {
                    return string.Empty;
                }
                else
                {
                    return response.Data.Data.Value;
                }
            }

            return string.Empty;
        }

        public string GetQrCodeValue()
        {
            try
            {
                var request = new RestRequest("/api/v1/settings")
                {
                    Timeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds
                };

                // Settings are cached separately under "ixtano_settings" for ten minutes.
                var response = RestClient.CachedExecute<SettingData>(request, Logger, AppCache, $"ixtano_settings", TimeSpan.FromMinutes(10));
                if (response.IsSuccessful)
                {
                    // This is a substring match: the first setting whose name contains
                    // "QR_URL_CHEQUE" wins. A null Data yields an empty string.
                    return response.Data?.Settings.FirstOrDefault(q => q.Name.Contains("QR_URL_CHEQUE"))?.Value ?? string.Empty;
                }

                return string.Empty;
            }
            catch (Exception)
            {
                // Every exception, including one from a null Settings list, becomes an empty
                // string.
                return string.Empty;
            }
        }

        public OrganizationDto GetOrganization(string organizationId)
        {
            return GetOrganizations().FirstOrDefault(item =>
            {
                // This is also a substring match. For example, "12" matches any ID whose text
                // contains "12", and the first in list order is returned. An empty argument
                // matches the first organization, and a null argument throws outside any
                // try/catch.
                return item.Id.ToString().Contains(organizationId);
            });
        }

        public OrganizationDto GetOrganization()
        {
            return GetOrganization(_organizationId);
        }
    }
}
