namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankPaymentResponse
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}
