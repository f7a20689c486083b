namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankPaymentMethodResponse
{
    public string? Type { get; set; }
}
