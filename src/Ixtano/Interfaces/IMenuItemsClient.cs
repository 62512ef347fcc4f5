/*
 * Contract for reading menu products, all of them, one by ID or several from an ID list, and for
 * saving a fiscal cheque URL against an order.
 */
using Clients.Ixtano.Models;
using System;
using System.Collections.Generic;

namespace Clients.Ixtano.Interfaces
{
    public interface IMenuItemsClient
    {
        IEnumerable<ProductDto> GetMenuItems();

        ProductDto GetProduct(Guid productId);

        IEnumerable<ProductDto> GetProduct(List<Guid> productIds);

        bool SaveFiscalCheque(Guid orderId, string chequeUrl);
    }
}
