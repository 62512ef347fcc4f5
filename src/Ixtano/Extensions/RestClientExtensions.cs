/*
 * Wraps RestSharp request execution with timing and structured logging, and adds Polly retry and
 * LazyCache caching variants on top. The two Execute overloads turn any exception from the client
 * into a response carrying ErrorException and log every call in their finally block through
 * ExecuteToLog. SafeExecute repeats those Execute calls while the response looks like a transport
 * failure. CachedExecute stores Execute results under a key and evicts unsuccessful ones after
 * returning them, so only successful responses stay cached.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using LazyCache;
using Polly;
using RestSharp;
using Serilog;

namespace Clients.Ixtano.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// Picks the log level from the outcome: a null response and failures are errors, and
        /// successes are information that includes the request and response payloads. The
        /// Authorization header is left out of the logged headers. Any exception raised while
        /// logging is caught and logged, so logging never changes the caller's result.
        /// </summary>
        private static void ExecuteToLog(RestClient client, RestRequest request, RestResponse response, ILogger logger,
            Stopwatch stopwatch)
        {
            try
            {
                // ToDictionary throws when two parameters of one kind share a name; the catch
                // below then logs only that exception. Body is the value of the first request-body
                // parameter, or null if there is none.
                var requestData = new
                {
                    request.Resource,
                    Parameters = request.Parameters?.Where(i => i.Type == ParameterType.GetOrPost)
                        .ToDictionary(item => item.Name, item => item.Value),
                    Headers = request.Parameters?.Where(i => i.Type == ParameterType.HttpHeader &&
                                                             !string.Equals(i.Name, "Authorization", StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(item => item.Name, item => item.Value),
                    Body = request.Parameters?.Where(i => i.Type == ParameterType.RequestBody)
                        .ToDictionary(item => item.Name, item => item.Value).FirstOrDefault().Value
                };

                var responseData = new
                {
                    stopwatch.Elapsed,
                    response?.StatusCode,
                    response?.Content,
                    response?.ErrorMessage,
                    response?.ResponseUri
                };
                if (response == null)
                {
                    // Reached only when no response object exists, so only the method and path are
                    // logged.
                    logger?.Error("{Method} {AbsolutePath} failed.", request.Method,client.BuildUri(request).AbsolutePath);
                }
                else if (response.ErrorException != null || !response.IsSuccessful)
                {
                    
                    // The type is compared exactly, so only TaskCanceledException itself, which is
                    // what timeouts surface as, gets the short timeout message without payloads.
                    if (response.ErrorException?.GetType() == typeof(TaskCanceledException))
                    {
                        logger.Error("{Method} {AbsolutePath} failed: Response timed out.", request.Method, client.BuildUri(request).AbsolutePath);
                    }
                    else
                    {
                        logger.Error(response.ErrorException, "{Method} {AbsolutePath} failed.\n{@Request}\n{@Response}", request.Method, client.BuildUri(request).AbsolutePath, requestData, responseData);
                    }
                }
                else
                {
                    // Successful calls are logged with full request and response content at
                    // Information level.
                    logger?.Information(response.ErrorException, "{Method} {AbsolutePath}\n{@Request}\n{@Response}", request.Method, client.BuildUri(request).AbsolutePath, requestData, responseData);
                }
            }
            catch (Exception exception)
            {
                logger?.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Метод выполнения запроса к сервису
        /// </summary>
        /// <param name="client">Клиент по работе с сервисом</param>
        /// <param name="request">Запрос к серсвису</param>
        /// <param name="logger">Логгер</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static RestResponse<T?> Execute<T>(this RestClient client, RestRequest request, ILogger? logger)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Declared outside the try so the finally block can log whichever response was
            // produced.
            RestResponse<T>? response = null;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Assigning inside the return lets the finally log exactly the object handed back.
                return response = client.Execute<T>(request);
            }
            catch (Exception exception)
            {
                // Exceptions become a response with a default StatusCode of 0, which SafeExecute
                // treats as retryable; callers see no thrown transport error.
                return response = new RestResponse<T?> { ErrorException = exception, ErrorMessage = exception.Message };
            }
            finally
            {
                stopwatch.Stop();
                ExecuteToLog(client, request, response, logger, stopwatch);
            }
        }

        /// <summary>
        /// Метод выполнения запроса к сервису
        /// </summary>
        /// <param name="client">Клиент по работе с сервисом</param>
        /// <param name="request">Запрос к серсвису</param>
        /// <param name="logger">Логгер</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static RestResponse Execute(this RestClient client, RestRequest request, ILogger? logger)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            RestResponse? response = null;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                return response = client.Execute(request);
            }
            catch (Exception exception)
            {
                return response = new RestResponse { ErrorException = exception, ErrorMessage = exception.Message };
            }
            finally
            {
                stopwatch.Stop();
                ExecuteToLog(client, request, response, logger, stopwatch);
            }
        }

        /// <summary>
        /// Метод выполнения запроса к сервису с повторным выполнением
        /// </summary>
        /// <param name="client">Клиент по работе с сервисом</param>
        /// <param name="request">Запрос к серсвису</param>
        /// <param name="logger">Логгер</param>
        /// <param name="retryCount">Количество выполнения повтора</param>
        /// <param name="sleepSeconds">Время ожидания</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static RestResponse<T?> SafeExecute<T>(this RestClient client, RestRequest request,
            ILogger? logger, int retryCount = 5, int sleepSeconds = 1) where T : class
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // Retries when the status is 0 or an exception was captured. With the defaults, 5
            // retries at 1 second mean up to 6 calls and about 5 seconds of waiting; the last
            // response is returned even if it still failed.
            var policy = Policy.HandleResult<RestResponse<T>>(item => item.StatusCode == 0)
                .OrResult(item => item.ErrorException != null)
                .WaitAndRetry(retryCount, item => TimeSpan.FromSeconds(sleepSeconds),
                    (restResponse, timeSpan, retryNumber, context) =>
                    {
                        logger.Information(
                            "Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                            restResponse.Result.StatusCode, timeSpan, retryNumber,
                            restResponse.Result.ResponseUri,
                            restResponse.Result.Content);
                    });

            return policy.Execute(() => client.Execute<T>(request, logger));
        }

        /// <summary>
        /// Метод выполнения запроса к сервису с повторным выполнением
        /// </summary>
        /// <param name="client">Клиент по работе с сервисом</param>
        /// <param name="request">Запрос к серсвису</param>
        /// <param name="logger">Логгер</param>
        /// <param name="retryCount">Количество выполнения повтора</param>
        /// <param name="sleepSeconds">Время ожидания</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static RestResponse SafeExecute(this RestClient client, RestRequest request,
            ILogger logger, int retryCount = 5, int sleepSeconds = 1)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // This overload retries only on status 0, not on a captured exception; exceptions
            // converted by Execute still carry status 0, so they are retried as well.
            var policy = Policy.HandleResult<RestResponse>(item => item.StatusCode == 0)
                .WaitAndRetry(retryCount, item => TimeSpan.FromSeconds(sleepSeconds),
                    (restResponse, timeSpan, retryNumber, context) =>
                    {
                        logger.Information(
                            "Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                            restResponse.Result.StatusCode, timeSpan, retryNumber,
                            restResponse.Result.ResponseUri,
                            restResponse.Result.Content);
                    });

            // Each attempt goes through the logging Execute, so every try is logged separately.
            return policy.Execute(() => client.Execute(request, logger));
        }

        /// <summary>
        /// Метод выполнения запроса к сервису с кешированием
        /// </summary>
        /// <param name="client">Клиент по работе с сервисом</param>
        /// <param name="request">Запрос к серсвису</param>
        /// <param name="logger">Логгер</param>
        /// <param name="key">Ключ кэширования</param>
        /// <param name="expires">Время кэширования в секундах (по умолчанию, без истечения срока хранения)</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static RestResponse<T?> CachedExecute<T>(this RestClient client, RestRequest request,
            ILogger? logger, IAppCache appCache, string key = null, TimeSpan? expires = null) where T : class
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // Without an explicit key, the key is the resource plus the sum of the parameter
            // values' hash codes. No parameters give a sum of 0, so "/api/v2/products" becomes
            // "/api/v2/products-0". Parameter order does not affect the key, and string hash codes
            // are stable only within one process.
            var resultKey = key ?? $"{request.Resource}-{request.Parameters?.Sum(item => (long)item.Value.GetHashCode())}";

            RestResponse<T?>? response = null;
            // Without expires, the entry follows the cache's default policy rather than an
            // explicit expiry.
            if (!expires.HasValue)
            {
                // A null logger falls back to RestSharp's own Execute, which skips the timing log
                // and exception conversion above.
                response =
                    appCache.GetOrAdd(resultKey, () => logger != null
                        ? client.Execute<T>(request, logger)
                        : client.Execute<T>(request));
            }
            else
            {
                // Expiry is absolute: the current time plus the given span.
                response =
                    appCache.GetOrAdd(resultKey,
                        () => logger != null
                            ? client.Execute<T>(request, logger)
                            : client.Execute<T>(request), DateTimeOffset.Now.AddSeconds(expires.Value.TotalSeconds));
            }

            // A failed response is still returned, but it is evicted so the next call sends the
            // request again instead of reusing the failure.
            if (!response.IsSuccessful)
            {
                appCache.Remove(resultKey);
            }

            return response;
        }
    }
}
