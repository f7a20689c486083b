/*
 * Two immutable records pair a required payment id with optional checkout or card details.
 */
namespace CalsaLor.Services.Payments.Asaas;

public sealed record AsaasCheckoutResult(
    string PaymentId,
    string? InvoiceUrl,
    string? ChargeJson);

public sealed record AsaasCardPaymentResult(
    string PaymentId,
    string? Status);
