// Stand-in for PagBank (a billing service): keeps orders in memory and never marks a charge paid on
// its own. PIX orders get a QR code drawn from a text made of the order's id and amount; card
// orders get a charge IN_ANALYSIS, or DECLINED when the card has no encrypted data or security
// code. POST testes/orders/{id}/pagar marks an order's charges PAID: only tests call it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CalsaLor.Stubs;

public static class PagBankStub
{
    private static readonly ConcurrentDictionary<string, JsonObject> Orders = new();
    private static readonly ConcurrentDictionary<string, string> TextosQrCode = new();
    private static readonly string ChavePublica = Convert.ToBase64String(RSA.Create(2048).ExportSubjectPublicKeyInfo());

    public static void MapPagBank(this WebApplication app)
    {
        app.MapPost("pagbank/orders", async (HttpRequest request) =>
        {
            var pedido = (await request.ReadFromJsonAsync<JsonObject>())!;
            var id = NovoId("ORDE");
            var resposta = new JsonObject
            {
                ["id"] = id,
                ["reference_id"] = pedido["reference_id"]?.DeepClone(),
                ["qr_codes"] = new JsonArray(),
                ["charges"] = new JsonArray(),
                ["links"] = new JsonArray(Link("SELF", $"{Base(request)}/pagbank/orders/{id}", "application/json"))
            };

            foreach (var qrCode in pedido["qr_codes"]?.AsArray() ?? [])
            {
                var valor = qrCode!["amount"]!["value"]!.GetValue<int>();
                var qrId = NovoId("QRCO");
                TextosQrCode[qrId] = $"PIX-LOCAL|{id}|{valor}";
                resposta["qr_codes"]!.AsArray().Add(new JsonObject
                {
                    ["id"] = qrId,
                    ["amount"] = new JsonObject { ["value"] = valor },
                    ["text"] = TextosQrCode[qrId],
                    ["expiration_date"] = qrCode["expiration_date"]?.DeepClone()
                        ?? DateTimeOffset.Now.AddMinutes(30).ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                    ["links"] = new JsonArray(
                        Link("QRCODE.PNG", $"{Base(request)}/pagbank/qrcode/{qrId}/png", "image/png"),
                        Link("QRCODE.BASE64", $"{Base(request)}/pagbank/qrcode/{qrId}/base64", "text/plain"))
                });
            }

            foreach (var cobranca in pedido["charges"]?.AsArray() ?? [])
            {
                var metodo = cobranca!["payment_method"]!;
                var cartao = metodo["card"];
                var semCartao = string.IsNullOrWhiteSpace(cartao?["encrypted"]?.GetValue<string>())
                    || string.IsNullOrWhiteSpace(cartao?["security_code"]?.GetValue<string>());

                resposta["charges"]!.AsArray().Add(new JsonObject
                {
                    ["id"] = NovoId("CHAR"),
                    ["reference_id"] = cobranca["reference_id"]?.DeepClone(),
                    ["status"] = semCartao ? "DECLINED" : "IN_ANALYSIS",
                    ["amount"] = cobranca["amount"]?.DeepClone(),
                    ["payment_method"] = new JsonObject { ["type"] = metodo["type"]?.DeepClone() },
                    ["payment_response"] = semCartao
                        ? new JsonObject { ["code"] = "10002", ["message"] = "NAO AUTORIZADA: dados do cartao ausentes" }
                        : new JsonObject { ["code"] = "20000", ["message"] = "EM ANALISE" }
                });
            }

            Orders[id] = resposta;
            return Results.Created($"/pagbank/orders/{id}", resposta);
        });

        app.MapGet("pagbank/orders/{id}", (string id) =>
            Orders.TryGetValue(id, out var order) ? Results.Ok(order) : Results.NotFound());

        app.MapPost("pagbank/testes/orders/{id}/pagar", (string id) =>
        {
            if (!Orders.TryGetValue(id, out var order))
                return Results.NotFound();

            var cobrancas = order["charges"]!.AsArray();
            if (cobrancas.Count == 0)
                cobrancas.Add(new JsonObject { ["id"] = NovoId("CHAR"), ["payment_method"] = new JsonObject { ["type"] = "PIX" } });

            foreach (var cobranca in cobrancas)
                cobranca!["status"] = "PAID";

            return Results.Ok(order);
        });

        app.MapGet("pagbank/qrcode/{id}/png", (string id) =>
            TextosQrCode.TryGetValue(id, out var texto) ? Results.File(QrCodePng.Desenhar(texto), "image/png") : Results.NotFound());

        app.MapGet("pagbank/qrcode/{id}/base64", (string id) =>
            TextosQrCode.TryGetValue(id, out var texto) ? Results.Text(Convert.ToBase64String(QrCodePng.Desenhar(texto))) : Results.NotFound());

        app.MapPost("pagbank/public-keys", () => ChavePublicaJson());
        app.MapGet("pagbank/public-keys/card", () => ChavePublicaJson());

        app.MapPost("pagbank-sdk/checkout-sdk/sessions", () => new JsonObject
        {
            ["session"] = NovoId("SESS"),
            ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeMilliseconds()
        });
    }

    private static JsonObject ChavePublicaJson() => new()
    {
        ["public_key"] = ChavePublica,
        ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    };

    private static JsonObject Link(string rel, string href, string media) => new()
    {
        ["rel"] = rel,
        ["href"] = href,
        ["media"] = media,
        ["type"] = "GET"
    };

    private static string NovoId(string prefixo) => $"{prefixo}_{Guid.NewGuid():N}".ToUpperInvariant();

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
