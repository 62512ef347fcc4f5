/*
 * Maps the service's product records, whose keys mostly carry an iiko prefix, onto shorter
 * property names and reduces each one to a ProductDto that compares by value. ProductsData is the
 * envelope holding the list. SaveChequeParams pairs an order id with a fiscal URL under the keys
 * iikoOrderId and fiscalUrl.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    public sealed class Product
    {
        [JsonProperty("IikoProductId")]
        public Guid ProductId { get; set; }

        [JsonProperty("IikoProductParentId")]
        public Guid? ParentId { get; set; }

        [JsonProperty("iikoNumber")]
        public string Number { get; set; }

        [JsonProperty("iikoCode")]
        public string Code { get; set; }

        [JsonProperty("iikoName")]
        public string Name { get; set; }

        [JsonProperty("iikoProductType")]
        public string ProductType { get; set; }

        [JsonProperty("iikoCookingPlaceType")]
        public string CookingPlaceType { get; set; }

        [JsonProperty("iikoMainUnit")]
        public string MainUnit { get; set; }

        [JsonProperty("iikoProductCategoryName")]
        public string CategoryName { get; set; }

        [JsonProperty("classCode")]
        public string ClassCode { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        [JsonProperty("packageCode")]
        public string PackageCode { get; set; }

        [JsonProperty("units")]
        public string Units { get; set; }
    }

    public sealed class ProductDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Filled from Product.ClassCode.
        /// </summary>
        public string Ikpu { get; set; }
        public string Barcode { get; set; }
        public string PackageCode { get; set; }
        public string Name { get; set; }
        public string Units { get; set; }

        public ProductDto(Product item)
        {
            Id = item.ProductId;
            Ikpu = item.ClassCode;
            Name = item.Name;
            PackageCode = item.PackageCode;
            Barcode = item.Barcode;
            Units = item.Units;
        }

        /// <summary>
        /// Leaves the Guid at Guid.Empty and every string null; a serializer can use it to create
        /// instances.
        /// </summary>
        public ProductDto()
        {
        }

        /// <summary>
        /// Any argument that is not a ProductDto becomes null through the as cast and so compares
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as ProductDto);
        }

        /// <summary>
        /// Hashes exactly the four fields that equality compares, so equal dtos always share a
        /// hash; Barcode and Units are left out of both.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(Id);
            hashCode.Add(Name);
            hashCode.Add(Ikpu);
            hashCode.Add(PackageCode);
            return hashCode.ToHashCode();
        }

        /// <summary>
        /// Two dtos that differ only in Barcode or Units are equal: with Id, Name, Ikpu and
        /// PackageCode all matching, each check passes and the result is true. Equals(Id, that.Id)
        /// resolves to the static object.Equals.
        /// </summary>
        private bool Equals(ProductDto that)
        {
            return that != null
                   && Equals(Id, that.Id)
                   && Ikpu == that.Ikpu
                   && PackageCode == that.PackageCode
                   && Name == that.Name;
        }
    }

    internal class ProductsData
    {
        [JsonProperty("data")]
        public List<Product> Products { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }
    }

    public class SaveChequeParams
    {
        [JsonProperty("iikoOrderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("fiscalUrl")]
        public string FiscalUrl { get; set; }
    }
}
