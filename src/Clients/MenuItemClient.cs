/*
 * Fetches a product menu from a remote service over REST and posts fiscal receipt links back to
 * it. Failures never escape to callers: they are logged and become an empty menu or false.
 * GetMenuItems issues a new request on every call, and both GetProduct overloads filter its
 * result, so each lookup costs a full menu download. Requests go through the logging Execute
 * extension on RestClient, using the base class's Logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Clients.Ixtano.Base;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Clients.Ixtano.Clients
{
    public class MenuItemsClient : BaseClient, IMenuItemsClient
    {
        /// <summary>
        /// Only the menu token and menu URL from the config reach the base class; the cache may be
        /// left null.
        /// </summary>
        public MenuItemsClient(IIxtanoConfig ixtanoConfig, ILogger logger,
            IAppCache appCache = null) : base(ixtanoConfig.MenuToken, ixtanoConfig.MenuUrl, logger,
            appCache)
        {
        }

        /// <summary>
        /// Получить меню из блюд
        /// </summary>
        public IEnumerable<ProductDto> GetMenuItems()
        {
            try
            {
                // A fresh request is built per call with a 30-second timeout, and no result is
                // cached here.
                var request = new RestRequest("/api/v2/products")
                {
                    Timeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds
                };
                var response = RestClient.Execute<ProductsData>(request, Logger);

                var products = response?.Data;

                // A missing Data object, for example a body that did not deserialize, is turned
                // into an exception that the catch below logs as a warning before returning an
                // empty menu.
                if (products == null)
                {
                    throw new HttpRequestException(response.Content);
                }

                // A body that reports failure yields an empty menu quietly, without the warning
                // logged below.
                if (products.Success == false)
                {
                    return Enumerable.Empty<ProductDto>();
                }
                
                // Items are collected into a HashSet, so products that are equal under
                // ProductDto's equality appear once; a non-success status goes to the catch like
                // the null case.
                return response.IsSuccessful
                    ? new HashSet<ProductDto>(products.Products.Select(item => new ProductDto(item)))
                    : throw new HttpRequestException(response.Content);
            }
            catch (Exception exception)
            {
                // Every failure in this method ends here, so callers cannot tell a failed load
                // from a genuinely empty menu.
                Logger.Warning("При попытке получить меню из службы Пиццерия Пример, произошел сбой: {ErrorMessage}",
                    exception.Message);
                return Enumerable.Empty<ProductDto>();
            }
        }

        /// <summary>
        /// Получить блюдо по ИД
        /// </summary>
        /// <param name="productId">ИД блюда</param>
        public ProductDto GetProduct(Guid productId)
        {
            // Returns null when the id is absent or the menu failed to load.
            return GetMenuItems().FirstOrDefault(item => item.Id == productId);
        }

        /// <summary>
        /// Получить блюда по ИД
        /// </summary>
        /// <param name="productIds">ИД блюд</param>
        public IEnumerable<ProductDto> GetProduct(List<Guid> productIds)
        {
            // The menu is fetched now, but the Where is lazy: productIds is read only when the
            // result is enumerated, so later edits to the list change the result. Each Contains
            // check scans the whole list.
            return GetMenuItems().Where(item => productIds.Contains(item.Id));
        }

        /// <summary>
        /// Сохранить фискальный чек на ресурсе сервиса
        /// </summary>
        /// <param name="orderId">ИД заказа</param>
        /// <param name="chequeUrl">Ссылка на фискальный чек</param>
        public bool SaveFiscalCheque(Guid orderId, string chequeUrl)
        {
            try
            {
                // Posts the order id and receipt URL as a JSON body with a 10-second timeout.
                var request = new RestRequest("/api/v1/orders/fiscal/webhook", Method.Post)
                {
                    Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds,
                    RequestFormat = DataFormat.Json
                }.AddStringBody(
                    JsonConvert.SerializeObject(new SaveChequeParams { OrderId = orderId, FiscalUrl = chequeUrl }),
                    "application/json");

                var response = RestClient.Execute(request, Logger);
                // True only for a successful status; an exception thrown while building or sending
                // yields false after an error log.
                return response.IsSuccessful;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "При попытке отправки запроса на сохранение фискального чека произошла ошибка: {ErrorMessage}", exception.Message);
                return false;
            }
        }
    }
}
