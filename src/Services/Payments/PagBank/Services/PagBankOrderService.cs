using System.Net;
using Microsoft.Extensions.Options;
using CalsaLor.API.Configurations;
using CalsaLor.Services.Payments.PagBank.Contracts.Responses;

namespace CalsaLor.Services.Payments.PagBank.Services;

public class PagBankOrderService
{
    private readonly IPagBankClient _client;
    private readonly PagBankOptions _options;

    public PagBankOrderService(IPagBankClient client, IOptions<PagBankOptions> options)
    {
        _client = client;
        _options = options.Value;
    }

    public Task<PagBankOrderResponse> CriarOrderAsync(Dictionary<string, object?> order)
    {
        return _client.PostAsync<Dictionary<string, object?>, PagBankOrderResponse>("orders", order);
    }

    /// <summary>
    /// Returns null when PagBank does not know the order.
    /// </summary>
    public async Task<PagBankOrderResponse?> ConsultarOrderAsync(string orderId)
    {
        try
        {
            return await _client.GetAsync<PagBankOrderResponse>($"orders/{Uri.EscapeDataString(orderId)}");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// The configured PublicKey when there is one, else the account's card public key.
    /// </summary>
    public async Task<PagBankPublicKeyResponse> ObterPublicKeyAsync()
    {
        if (!string.IsNullOrWhiteSpace(_options.PublicKey))
            return new PagBankPublicKeyResponse { PublicKey = _options.PublicKey };

        return await _client.GetAsync<PagBankPublicKeyResponse>("public-keys/card");
    }

    /// <summary>
    /// Opens a 3DS authentication session for the checkout SDK.
    /// </summary>
    public Task<PagBankSessionResponse> CriarSessao3dsAsync()
    {
        return _client.PostAsync<PagBankSessionResponse>($"{_options.CheckoutSdkBaseUrl.TrimEnd('/')}/checkout-sdk/sessions");
    }
}
