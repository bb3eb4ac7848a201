/*
 * Describes one payment on an order: method, transaction identifiers, status, amount and billing
 * address. Apart from the ids and Amount every field is nullable, so a payment may arrive with
 * only those set.
 */
using System;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class PaymentModel
{
    public int PaymentId { get; set; }
    public Guid PaymentMethodId { get; set; }
    public string? PaymentMethodName { get; set; }
    public string? PaymentType { get; set; }
    public string? TransactionId { get; set; }
    public string? ProviderTransactionId { get; set; }
    public string? Status { get; set; }
    public decimal Amount { get; set; }
    public string? TransactionType { get; set; }
    public string? AuthorizationCode { get; set; }
    public OrderAddressModel? BillingAddress { get; set; }
    public string? CustomerName { get; set; }
    public string? ImplementationClass { get; set; }
    public string? ValidationCode { get; set; }
}
