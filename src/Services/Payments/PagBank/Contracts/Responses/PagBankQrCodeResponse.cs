namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankQrCodeResponse
{
    public string Id { get; set; } = string.Empty;
    public string? Text { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public List<PagBankLinkResponse> Links { get; set; } = new();
}
