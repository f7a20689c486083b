namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankSessionResponse
{
    public string Session { get; set; } = string.Empty;
}
