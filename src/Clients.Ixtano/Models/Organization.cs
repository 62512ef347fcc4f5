/*
 * Describes organizations as the service returns them in JSON and narrows each one to the few
 * fields the rest of the program carries. OrganizationData is the response envelope whose data
 * list yields Organization objects. OrganizationDto is then built from a single Organization by
 * copying its identity, name, address, tax number and the three fiscal schedules. Fields whose
 * JSON shape is not fixed are typed as object and keep whatever Json.NET produces for them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    /// <summary>
    /// Value-typed fields such as Id, the Guids, the numbers and the plain bools fall back to their
    /// defaults when a key is absent. A JSON null in one of them makes deserialization fail; only
    /// the fields declared nullable accept null.
    /// </summary>
    public sealed class Organization
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("orderItemCommentEnabled")]
        public int OrderItemCommentEnabled { get; set; }

        [JsonProperty("defaultCallCenterPaymentTypeId")]
        public Guid DefaultCallCenterPaymentTypeId { get; set; }

        [JsonProperty("deliveryServiceType")]
        public string DeliveryServiceType { get; set; }

        /// <summary>
        /// Null when the key is missing; an empty JSON array gives an empty list.
        /// </summary>
        [JsonProperty("deliveryCityIds")]
        public List<Guid> DeliveryCityIds { get; set; }

        [JsonProperty("defaultDeliveryCityId")]
        public Guid DefaultDeliveryCityId { get; set; }

        [JsonProperty("marketingSourceRequiredInDelivery")]
        public int? MarketingSourceRequiredInDelivery { get; set; }

        [JsonProperty("countryPhoneCode")]
        public string CountryPhoneCode { get; set; }

        [JsonProperty("currencyIsoName")]
        public string CurrencyIsoName { get; set; }

        [JsonProperty("currencyMinimumDenomination")]
        public int CurrencyMinimumDenomination { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("longitude")]
        public double Longitude { get; set; }

        [JsonProperty("latitude")]
        public double Latitude { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        /// <summary>
        /// Untyped, so a JSON object or array arrives as a Json.NET token and a scalar as a boxed
        /// primitive; readers must check the runtime type before use.
        /// </summary>
        [JsonProperty("title")]
        public object Title { get; set; }

        [JsonProperty("desc")]
        public object Desc { get; set; }

        [JsonProperty("attendance")]
        public object Attendance { get; set; }

        [JsonProperty("wifi")]
        public bool? Wifi { get; set; }

        [JsonProperty("kidsZone")]
        public bool? KidsZone { get; set; }

        /// <summary>
        /// This Guid, not the integer Id above, becomes OrganizationDto.Id.
        /// </summary>
        [JsonProperty("iikoId")]
        public Guid IikoId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("restaurantAddress")]
        public string RestaurantAddress { get; set; }

        [JsonProperty("deliveryFiscalTimes")]
        public TimeInterval DeliveryFiscalTimes { get; set; }

        [JsonProperty("pickUpFiscalTimes")]
        public TimeInterval PickUpFiscalTimes { get; set; }

        [JsonProperty("dineInFiscalTimes")]
        public TimeInterval DineInFiscalTimes { get; set; }

        [JsonProperty("inn")]
        public string Inn { get; set; }

        [JsonProperty("dayFrom")]
        public object DayFrom { get; set; }

        [JsonProperty("dayTo")]
        public object DayTo { get; set; }

        [JsonProperty("nightFrom")]
        public object NightFrom { get; set; }

        [JsonProperty("nightTo")]
        public object NightTo { get; set; }

        [JsonProperty("dayZone")]
        public object DayZone { get; set; }

        [JsonProperty("nightZone")]
        public object NightZone { get; set; }

        [JsonProperty("isAvailableForDelivery")]
        public bool IsAvailableForDelivery { get; set; }

        [JsonProperty("isAvailableForPickUp")]
        public bool IsAvailableForPickUp { get; set; }

        [JsonProperty("isAvailableForTip")]
        public bool IsAvailableForTip { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("emailRegionalManager")]
        public string EmailRegionalManager { get; set; }

        [JsonProperty("reasonPicture")]
        public object ReasonPicture { get; set; }

        [JsonProperty("deliveryDuration")]
        public int DeliveryDuration { get; set; }

        [JsonProperty("reasonMessage")]
        public object ReasonMessage { get; set; }

        [JsonProperty("organizationMode")]
        public object OrganizationMode { get; set; }

        [JsonProperty("zone")]
        public object Zone { get; set; }
    }

    /// <summary>
    /// Keeps the Guid identity and renames RestaurantAddress to Address; every other Organization
    /// field is dropped.
    /// </summary>
    public sealed class OrganizationDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Inn { get; set; }
        public string Address { get; set; }
        public TimeInterval DeliveryFiscalTimes { get; set; }
        public TimeInterval PickUpFiscalTimes { get; set; }
        public TimeInterval DineInFiscalTimes { get; set; }

        /// <summary>
        /// Requires a non-null organization, since every line dereferences it. The schedule objects
        /// are assigned by reference, so the dto and its source share the same TimeInterval
        /// instances, and a change made through either is seen by both.
        /// </summary>
        public OrganizationDto(Organization organization)
        {
            Id = organization.IikoId;
            Inn = organization.Inn;
            Name = organization.Name;
            Address = organization.RestaurantAddress;
            DeliveryFiscalTimes = organization.DeliveryFiscalTimes;
            DineInFiscalTimes = organization.DineInFiscalTimes;
            PickUpFiscalTimes = organization.PickUpFiscalTimes;
        }
    }

    /// <summary>
    /// Internal envelope around the organization list, with the status code and success flag
    /// returned alongside it.
    /// </summary>
    internal sealed class OrganizationData
    {
        [JsonProperty("data")]
        public List<Organization> Organizations { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
