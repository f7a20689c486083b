/*
 * Payment API client settings: BaseUrl and UserAgent have defaults, and ApiKey starts empty.
 */
namespace CalsaLor.API.Configurations;

public sealed class AsaasOptions
{
    public string BaseUrl { get; set; } =
        "https://api-sandbox.asaas.com/v3/";

    public string ApiKey { get; set; } = string.Empty;

    public string UserAgent { get; set; } = "CalsaLor/1.0";
}
