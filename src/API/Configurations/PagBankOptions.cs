/*
 * String settings for a payment provider; each defaults to empty, so an unset value is an empty
 * string rather than null.
 */
namespace CalsaLor.API.Configurations;

public class PagBankOptions
{
    public string BaseUrl { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string PrimaryAccountId { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string WebhookUrl { get; set; } = string.Empty;
    public string CheckoutReturnUrl { get; set; } = string.Empty;

    public string CheckoutSdkBaseUrl { get; set; } = string.Empty;
}
