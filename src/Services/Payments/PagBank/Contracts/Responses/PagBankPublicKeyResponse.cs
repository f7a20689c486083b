namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankPublicKeyResponse
{
    public string PublicKey { get; set; } = string.Empty;
}
