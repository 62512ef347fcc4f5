/*
 * Adds the Bearer token given to the constructor as the Authorization header on each request
 * RestSharp asks it to authenticate. BaseClient installs it on its RestClient.
 */
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using System;
using System.Threading.Tasks;

namespace Clients.Ixtano.Base
{
    public class Authenticator : IAuthenticator
    {
        private readonly string _token;
        private readonly ILogger _logger;

        /// <summary>
        /// Поставщик JWT авторизации
        /// </summary>
        public Authenticator(string token, ILogger logger)
        {
            _token = token;
            _logger = logger;
        }

        public ValueTask Authenticate(RestClient client, RestRequest request)
        {
            // If the client or the request is null, it returns a completed task and adds no
            // header.
            if (client == null) return default;
            if (request == null) return default;

            try
            {
                request.AddHeader("Authorization", "Bearer " + _token);
                return default;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the request still goes out without
                // the header. The null-conditional call lets a null logger through.
                _logger?.Error(ex, "Ошибка авторизации: {ErrorMessage}", ex.Message);
                return default;
            }
        }
    }
}
