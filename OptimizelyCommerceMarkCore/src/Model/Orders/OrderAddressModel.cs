/*
 * Copies one order address (a shipment's delivery address or a payment's billing address) into
 * plain properties; every field may be null.
 */
using EPiServer.Commerce.Order;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

/// <summary>
/// Takes a snapshot of an order address: the constructor reads each of its eleven fields once, so
/// later changes to the source address do not show here, and the public setters let this copy be
/// edited without touching the source.
/// </summary>
public class OrderAddressModel
{
    /// <summary>
    /// The address must not be null, because the first read, address.Id, would then throw a
    /// NullReferenceException.
    /// </summary>
    public OrderAddressModel(IOrderAddress address)
    {
        Id = address.Id;
        FirstName = address.FirstName;
        LastName = address.LastName;
        Line1 = address.Line1;
        Line2 = address.Line2;
        City = address.City;
        PostalCode = address.PostalCode;
        RegionName = address.RegionName;
        CountryCode = address.CountryCode;
        Email = address.Email;
        DaytimePhoneNumber = address.DaytimePhoneNumber;
    }

    public string? Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Line1 { get; set; }
    public string? Line2 { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public string? RegionName { get; set; }
    public string? CountryCode { get; set; }
    public string? Email { get; set; }
    public string? DaytimePhoneNumber { get; set; }
}
