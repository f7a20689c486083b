/*
 * Creates and looks up charges in the ASAAS payments API over one HttpClient that the constructor
 * points at the configured base URL and authenticates with the access_token header. The PIX,
 * hosted checkout and direct card methods each build a per-payment external reference and first
 * search for a charge carrying it, so repeating a call reuses that charge instead of posting a
 * second one. Only when none is found do they find or create the ASAAS customer, post a new charge
 * with an optional split, and parse the JSON reply into a result record. The raw JSON of the
 * charge and PIX responses is returned alongside the parsed values.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using CalsaLor.API.Configurations;
using CalsaLor.API.Entities;

namespace CalsaLor.Services.Payments.Asaas;

/// <summary>
/// Every public method shares the HttpClient configured once in the constructor, and every one
/// first refuses to run when no API key is configured.
/// </summary>
public sealed class AsaasPaymentService
{
    private readonly HttpClient _http;
    private readonly AsaasOptions _options;

    /// <summary>
    /// Relative request paths such as "payments" depend on the base address set here, so the other
    /// methods only work with this setup in place.
    /// </summary>
    public AsaasPaymentService(HttpClient http, IOptions<AsaasOptions> options)
    {
        _http = http;
        _options = options.Value;
        _http.BaseAddress = new Uri(_options.BaseUrl.EndsWith('/') ? _options.BaseUrl : _options.BaseUrl + "/");
        // Removing any existing access_token header first keeps a single value if this HttpClient
        // instance already carries one.
        _http.DefaultRequestHeaders.Remove("access_token");
        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _http.DefaultRequestHeaders.Add("access_token", _options.ApiKey);
        }
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(_options.UserAgent);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The 60-second limit applies to each request, including the search and customer calls
        // made before a charge is posted.
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// The reference is "PNM-" plus the payment id, for example "PNM-42", with no suffix. The card
    /// methods add "-CC" and "-CCD", so each billing type gets its own charge for the same payment.
    /// </summary>
    public async Task<AsaasPixResult> CriarPixAsync(Pagamento pagamento, Cliente cliente, CancellationToken cancellationToken = default, PaymentSplitConfiguration? split = null)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException("A chave do ASAAS Sandbox não está configurada na API.");

        var reference = $"PNM-{pagamento.Id}";
        var existing = await ObterCobrancaPorReferenciaAsync(reference, cancellationToken);
        string paymentId;
        string? invoiceUrl;
        string chargeJson;
        if (existing.HasValue)
        {
            (paymentId, invoiceUrl, _, chargeJson) = existing.Value;
        }
        else
        {
            var customerId = await ObterOuCriarClienteAsync(cliente, cancellationToken);
            // The due date is the current UTC date plus one day, formatted as yyyy-MM-dd, so a
            // charge created late in the UTC day is due the next calendar day.
            var chargeBody = new Dictionary<string, object?>
            {
                ["customer"] = customerId,
                ["billingType"] = "PIX",
                ["value"] = pagamento.ValorTotal,
                ["dueDate"] = DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-dd"),
                ["description"] = $"Pedido CalsaLor #{pagamento.RespostaPedidoId}",
                ["externalReference"] = reference
            };
            // Adds the "split" entry only when a split configuration was passed; otherwise the
            // body has no split key at all.
            AdicionarSplit(chargeBody, split);
            var chargePayload = JsonSerializer.Serialize(chargeBody);
            using var chargeResponse = await _http.PostAsync("payments", new StringContent(chargePayload, Encoding.UTF8, "application/json"), cancellationToken);
            chargeJson = await chargeResponse.Content.ReadAsStringAsync(cancellationToken);
            chargeResponse.EnsureSuccessStatusCode();
            using var chargeDoc = JsonDocument.Parse(chargeJson);
            var chargeRoot = chargeDoc.RootElement;
            // A missing "id" property makes GetProperty throw, while a JSON null id raises the
            // InvalidOperationException here.
            paymentId = chargeRoot.GetProperty("id").GetString() ?? throw new InvalidOperationException("ASAAS não retornou o identificador da cobrança.");
            invoiceUrl = chargeRoot.TryGetProperty("invoiceUrl", out var invoiceNode) ? invoiceNode.GetString() : null;
        }

        // The QR code is fetched for both new and reused charges, so each call returns the current
        // payload and image for that charge.
        using var pixResponse = await _http.GetAsync($"payments/{Uri.EscapeDataString(paymentId)}/pixQrCode", cancellationToken);
        var pixJson = await pixResponse.Content.ReadAsStringAsync(cancellationToken);
        pixResponse.EnsureSuccessStatusCode();
        using var pixDoc = JsonDocument.Parse(pixJson);
        var pixRoot = pixDoc.RootElement;
        // Payload, image and expiration stay null when ASAAS omits them, and an expiration string
        // that DateTime.TryParse rejects also becomes null.
        return new AsaasPixResult(
            paymentId,
            invoiceUrl,
            pixRoot.TryGetProperty("payload", out var payloadNode) ? payloadNode.GetString() : null,
            pixRoot.TryGetProperty("encodedImage", out var imageNode) ? imageNode.GetString() : null,
            pixRoot.TryGetProperty("expirationDate", out var expirationNode) && DateTime.TryParse(expirationNode.GetString(), out var expirationDate) ? expirationDate : null,
            chargeJson,
            pixJson);
    }

    /// <summary>
    /// Returns the ASAAS invoice URL where the customer completes a card payment on the ASAAS page,
    /// using the "-CC" reference.
    /// </summary>
    public async Task<AsaasCheckoutResult> CriarCheckoutCartaoCreditoAsync(
        Pagamento pagamento,
        Cliente cliente,
        CancellationToken cancellationToken = default,
        PaymentSplitConfiguration? split = null)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException("A chave do ASAAS não está configurada na API.");

        var reference = $"PNM-{pagamento.Id}-CC";
        var existing = await ObterCobrancaPorReferenciaAsync(reference, cancellationToken);
        if (existing.HasValue)
        {
            // A reused pending charge has its split replaced before the link is returned, and a
            // non-empty invoice URL is required. Unlike a new charge, it is not checked for being
            // absolute HTTPS.
            await AtualizarSplitPendenteAsync(existing.Value.PaymentId, existing.Value.Status, split, cancellationToken);
            if (string.IsNullOrWhiteSpace(existing.Value.InvoiceUrl))
                throw new InvalidOperationException("ASAAS não retornou o link seguro da fatura.");

            return new AsaasCheckoutResult(existing.Value.PaymentId, existing.Value.InvoiceUrl, existing.Value.ChargeJson);
        }

        var customerId = await ObterOuCriarClienteAsync(cliente, cancellationToken);
        var body = new Dictionary<string, object?>
        {
            ["customer"] = customerId,
            ["billingType"] = "CREDIT_CARD",
            ["value"] = pagamento.ValorTotal,
            ["dueDate"] = DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-dd"),
            ["description"] = $"Pedido CalsaLor #{pagamento.RespostaPedidoId}",
            ["externalReference"] = reference
        };
        AdicionarSplit(body, split);

        var payload = JsonSerializer.Serialize(body);
        using var response = await _http.PostAsync("payments", new StringContent(payload, Encoding.UTF8, "application/json"), cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var paymentId = root.TryGetProperty("id", out var idNode) ? idNode.GetString() : null;
        var invoiceUrl = root.TryGetProperty("invoiceUrl", out var urlNode) ? urlNode.GetString() : null;

        if (string.IsNullOrWhiteSpace(paymentId) || string.IsNullOrWhiteSpace(invoiceUrl) ||
            !Uri.TryCreate(invoiceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("ASAAS não retornou um link HTTPS válido para concluir o pagamento.");

        return new AsaasCheckoutResult(paymentId, invoiceUrl, json);
    }

    /// <summary>
    /// Sends card and holder data straight to ASAAS under the "-CCD" reference and returns the
    /// charge id and status.
    /// </summary>
    public async Task<AsaasCardPaymentResult> CriarCartaoCreditoDiretoAsync(
        Pagamento pagamento,
        Cliente cliente,
        EnderecoCliente endereco,
        string cardNumber,
        string expiryMonth,
        string expiryYear,
        string ccv,
        string cardHolderName,
        string cardHolderTaxId,
        string remoteIp,
        CancellationToken cancellationToken = default,
        PaymentSplitConfiguration? split = null)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException("A chave do ASAAS não está configurada na API.");
        if (!System.Net.IPAddress.TryParse(remoteIp, out var ip) || System.Net.IPAddress.IsLoopback(ip) || ip.Equals(System.Net.IPAddress.Any) || ip.Equals(System.Net.IPAddress.IPv6Any))
            throw new InvalidOperationException("Não foi possível identificar o IP do dispositivo para processar o cartão.");

        var reference = $"PNM-{pagamento.Id}-CCD";
        var existing = await ObterCobrancaPorReferenciaAsync(reference, cancellationToken);
        // A repeated call for the same payment returns the existing charge and its listed status
        // without posting the card again.
        if (existing.HasValue)
        {
            await AtualizarSplitPendenteAsync(existing.Value.PaymentId, existing.Value.Status, split, cancellationToken);
            return new AsaasCardPaymentResult(existing.Value.PaymentId, existing.Value.Status);
        }

        var customerId = await ObterOuCriarClienteAsync(cliente, cancellationToken);
        // Tax id, postal code and phone are reduced to digits, so "01310-100" becomes "01310100".
        // The WhatsApp number fills both phone fields.
        var body = new Dictionary<string, object?>
        {
            ["customer"] = customerId,
            ["billingType"] = "CREDIT_CARD",
            ["value"] = pagamento.ValorTotal,
            ["dueDate"] = DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-dd"),
            ["description"] = $"Pedido CalsaLor #{pagamento.RespostaPedidoId}",
            ["externalReference"] = reference,
            ["creditCard"] = new
            {
                holderName = cardHolderName,
                number = cardNumber,
                expiryMonth,
                expiryYear,
                ccv
            },
            ["creditCardHolderInfo"] = new
            {
                name = cardHolderName,
                email = cliente.Email,
                cpfCnpj = new string(cardHolderTaxId.Where(char.IsDigit).ToArray()),
                postalCode = new string(endereco.CEP.Where(char.IsDigit).ToArray()),
                addressNumber = endereco.Numero,
                addressComplement = endereco.Complemento,
                phone = new string(cliente.WhatsApp.Where(char.IsDigit).ToArray()),
                mobilePhone = new string(cliente.WhatsApp.Where(char.IsDigit).ToArray())
            },
            ["remoteIp"] = remoteIp
        };
        AdicionarSplit(body, split);

        var payload = JsonSerializer.Serialize(body);
        using var response = await _http.PostAsync("payments", new StringContent(payload, Encoding.UTF8, "application/json"), cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // A refused card is reported as an InvalidOperationException carrying the first error
        // description from ASAAS, or a generic message when none can be read.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ObterMensagemErroCartao(json) ?? "O ASAAS não autorizou o pagamento com este cartão.");

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var paymentId = root.TryGetProperty("id", out var idNode) ? idNode.GetString() : null;
        if (string.IsNullOrWhiteSpace(paymentId))
            throw new InvalidOperationException("ASAAS não retornou o identificador do pagamento.");

        // A missing or null status is reported as "PENDING".
        var status = root.TryGetProperty("status", out var statusNode) ? statusNode.GetString() ?? "PENDING" : "PENDING";
        return new AsaasCardPaymentResult(paymentId, status);
    }

    /// <summary>
    /// Returns the first listed charge whose externalReference equals the given one exactly
    /// (ordinal, case-sensitive), looking at no more than 10 results. It returns null when the list
    /// is empty, nothing matches, or the match has a blank id.
    /// </summary>
    private async Task<(string PaymentId, string? InvoiceUrl, string Status, string ChargeJson)?> ObterCobrancaPorReferenciaAsync(string reference, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync($"payments?externalReference={Uri.EscapeDataString(reference)}&limit=10", cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("data", out var data) || data.GetArrayLength() == 0)
            return null;

        var item = data.EnumerateArray().FirstOrDefault(item => item.TryGetProperty("externalReference", out var refNode) && string.Equals(refNode.GetString(), reference, StringComparison.Ordinal));
        // FirstOrDefault over JsonElement yields a default element whose ValueKind is Undefined,
        // which marks that no item matched.
        if (item.ValueKind == JsonValueKind.Undefined)
            return null;

        var id = item.GetProperty("id").GetString();
        if (string.IsNullOrWhiteSpace(id))
            return null;

        var invoiceUrl = item.TryGetProperty("invoiceUrl", out var urlNode) ? urlNode.GetString() : null;
        var status = item.TryGetProperty("status", out var statusNode) ? statusNode.GetString() ?? "PENDING" : "PENDING";
        // ChargeJson is the raw text of the single list item.
        return (id, invoiceUrl, status, item.GetRawText());
    }

    /// <summary>
    /// Returns the first "description" inside an "errors" array, or null when the body is not valid
    /// JSON or holds no such entry. Split update failures reuse it too.
    /// </summary>
    private static string? ObterMensagemErroCartao(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0 &&
                errors[0].TryGetProperty("description", out var description)) return description.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Writes a one-receiver split array under "split", replacing any existing value.
    /// TipoParticipacao "ValorFixo" (any case) sends fixedValue; any other value sends
    /// percentualValue. For example, "valorfixo" with ValorFixo 5 gives {"walletId": ...,
    /// "fixedValue": 5}.
    /// </summary>
    private static void AdicionarSplit(IDictionary<string, object?> body, PaymentSplitConfiguration? split)
    {
        if (split == null) return;

        var dividendo = new Dictionary<string, object?> { ["walletId"] = split.ReceiverAccountId };
        if (string.Equals(split.TipoParticipacao, "ValorFixo", StringComparison.OrdinalIgnoreCase))
            dividendo["fixedValue"] = split.ValorFixo;
        else
            dividendo["percentualValue"] = split.ValorPercentual;

        body["split"] = new[] { dividendo };
    }

    /// <summary>
    /// Runs only when a split is given and the charge status is PENDING in any case. Otherwise the
    /// charge keeps the split it was created with, and a null split never removes one.
    /// </summary>
    private async Task AtualizarSplitPendenteAsync(string paymentId, string status, PaymentSplitConfiguration? split, CancellationToken cancellationToken)
    {
        if (split == null || !string.Equals(status, "PENDING", StringComparison.OrdinalIgnoreCase)) return;

        // The PUT body holds only the split key, so no other charge field is sent.
        var body = new Dictionary<string, object?>();
        AdicionarSplit(body, split);

        using var response = await _http.PutAsync(
            $"payments/{Uri.EscapeDataString(paymentId)}",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ObterMensagemErroCartao(json) ?? "Não foi possível atualizar o Split da cobrança ASAAS pendente.");
    }

    /// <summary>
    /// Returns the charge status, "PENDING" when absent or null, together with the full response
    /// JSON.
    /// </summary>
    public async Task<(string Status, string RawJson)> ConsultarPagamentoAsync(string paymentId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException("A chave do ASAAS Sandbox não está configurada na API.");

        using var response = await _http.GetAsync($"payments/{Uri.EscapeDataString(paymentId)}", cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var status = root.TryGetProperty("status", out var statusNode) ? statusNode.GetString() ?? "PENDING" : "PENDING";
        return (status, json);
    }

    /// <summary>
    /// Looks up the customer by "PNM-CLIENTE-" plus the client id and returns the first result's
    /// id. Only when the search returns nothing is a new customer posted with that reference, so
    /// later calls find it.
    /// </summary>
    private async Task<string> ObterOuCriarClienteAsync(Cliente cliente, CancellationToken cancellationToken)
    {
        var externalReference = $"PNM-CLIENTE-{cliente.Id}";
        using var searchResponse = await _http.GetAsync($"customers?externalReference={Uri.EscapeDataString(externalReference)}", cancellationToken);
        var searchJson = await searchResponse.Content.ReadAsStringAsync(cancellationToken);
        searchResponse.EnsureSuccessStatusCode();

        // The search document is disposed in this block before the create request is sent.
        using (var searchDoc = JsonDocument.Parse(searchJson))
        {
            if (searchDoc.RootElement.TryGetProperty("data", out var data) && data.GetArrayLength() > 0)
                return data[0].GetProperty("id").GetString()!;
        }

        // The name is trimmed, so Nome "Ana" with an empty Sobrenome sends "Ana" rather than "Ana
        // ". CPF and phone are sent as digits only.
        var payload = JsonSerializer.Serialize(new
        {
            name = $"{cliente.Nome} {cliente.Sobrenome}".Trim(),
            cpfCnpj = new string(cliente.CPF.Where(char.IsDigit).ToArray()),
            email = cliente.Email,
            mobilePhone = new string(cliente.WhatsApp.Where(char.IsDigit).ToArray()),
            externalReference
        });

        using var createResponse = await _http.PostAsync("customers", new StringContent(payload, Encoding.UTF8, "application/json"), cancellationToken);
        var createJson = await createResponse.Content.ReadAsStringAsync(cancellationToken);
        createResponse.EnsureSuccessStatusCode();
        using var createDoc = JsonDocument.Parse(createJson);
        return createDoc.RootElement.GetProperty("id").GetString()!;
    }
}

/// <summary>
/// Holds the charge id and invoice link together with the PIX copy-and-paste payload, the encoded
/// QR image and its expiration, all null when ASAAS omitted them, plus the raw charge and QR code
/// JSON.
/// </summary>
public sealed record AsaasPixResult(
    string PaymentId,
    string? InvoiceUrl,
    string? Payload,
    string? EncodedImage,
    DateTime? ExpirationDate,
    string ChargeJson,
    string PixJson);
