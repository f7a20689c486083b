namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankOrderResponse
{
    public string Id { get; set; } = string.Empty;
    public string? ReferenceId { get; set; }
    public List<PagBankChargeResponse> Charges { get; set; } = new();
    public List<PagBankQrCodeResponse> QrCodes { get; set; } = new();
    public List<PagBankLinkResponse> Links { get; set; } = new();
}
