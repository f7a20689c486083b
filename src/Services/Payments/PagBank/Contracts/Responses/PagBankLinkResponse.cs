namespace CalsaLor.Services.Payments.PagBank.Contracts.Responses;

public class PagBankLinkResponse
{
    public string Rel { get; set; } = string.Empty;
    public string Href { get; set; } = string.Empty;
    public string? Media { get; set; }
}
