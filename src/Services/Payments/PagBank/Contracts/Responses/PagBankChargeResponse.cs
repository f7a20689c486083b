namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankChargeResponse
{
    public string Id { get; set; } = string.Empty;
    public string? Status { get; set; }
    public PagBankPaymentMethodResponse? PaymentMethod { get; set; }
    public PagBankPaymentResponse? PaymentResponse { get; set; }
    public PagBankQrCodeResponse? QrCode { get; set; }
    public List<PagBankLinkResponse> Links { get; set; } = new();
}
