/*
 * Builds the shared RestSharp client for derived API clients. It sets the base URL, a 90-second
 * timeout, at most two redirects, Newtonsoft JSON and the Bearer-token Authenticator. It also
 * keeps a cache, creating a new CachingService when none is supplied.
 */
using LazyCache;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;
using System;
using System.Net;

namespace Clients.Ixtano.Base
{
    public abstract class BaseClient
    {
        public RestClient RestClient { get; set; }

        /// <summary>
        /// Кэш объект
        /// </summary>
        public IAppCache AppCache { get; }

        /// <summary>
        /// Журнал событий
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// Создает новый экземпляр объекта "<see cref="BaseClient"/>"
        /// </summary>
        protected BaseClient(string token, string url, ILogger logger = null, IAppCache appCache = null)
        {
            Logger = logger;

            // This is a process-wide ServicePointManager setting, so constructing any client turns
            // off Nagle for every connection in the application.
            ServicePointManager.UseNagleAlgorithm = false;

            // Because ThrowOnDeserializationError is false, a body that fails to parse does not
            // throw, and callers must cope with a null Data.
            var restOption = new RestClientOptions()
            {
                ThrowOnDeserializationError = false,
                BaseUrl = new System.Uri(url),
                MaxTimeout = (int)TimeSpan.FromSeconds(90).TotalMilliseconds,
                FollowRedirects = true,
                MaxRedirects = 2,
                Expect100Continue = true,
            };

            RestClient = new RestClient(restOption, null)
            {
                Authenticator = new Authenticator(token, Logger)
            };

            RestClient.UseNewtonsoftJson();

            AppCache = appCache ?? new CachingService();
        }
    }
}
