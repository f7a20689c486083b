// Stand-in for Asaas (a billing service): customers and charges in memory, every new charge
// PENDING. A direct card charge whose number fails the Luhn check is refused with 400 and
// errors[0].description. POST testes/payments/{id}/receber marks a charge RECEIVED: only tests call it.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CalsaLor.Stubs;

public static class AsaasStub
{
    private static readonly ConcurrentDictionary<string, JsonObject> Clientes = new();
    private static readonly ConcurrentDictionary<string, JsonObject> Cobrancas = new();

    public static void MapAsaas(this WebApplication app)
    {
        app.MapGet("asaas/v3/customers", (string? externalReference) => Lista(Clientes.Values, externalReference));

        app.MapPost("asaas/v3/customers", async (HttpRequest request) =>
        {
            var cliente = (await request.ReadFromJsonAsync<JsonObject>())!;
            cliente["id"] = NovoId("cus");
            Clientes[cliente["id"]!.GetValue<string>()] = cliente;
            return cliente;
        });

        app.MapGet("asaas/v3/payments", (string? externalReference) => Lista(Cobrancas.Values, externalReference));

        app.MapPost("asaas/v3/payments", async (HttpRequest request) =>
        {
            var cobranca = (await request.ReadFromJsonAsync<JsonObject>())!;

            if (cobranca["creditCard"]?["number"]?.GetValue<string>() is { } numero && !PassaLuhn(numero))
            {
                return Results.BadRequest(new JsonObject
                {
                    ["errors"] = new JsonArray(new JsonObject
                    {
                        ["code"] = "invalid_creditCard",
                        ["description"] = "O número do cartão de crédito é inválido."
                    })
                });
            }

            var id = NovoId("pay");
            var resposta = new JsonObject
            {
                ["id"] = id,
                ["customer"] = cobranca["customer"]?.DeepClone(),
                ["billingType"] = cobranca["billingType"]?.DeepClone(),
                ["value"] = cobranca["value"]?.DeepClone(),
                ["dueDate"] = cobranca["dueDate"]?.DeepClone(),
                ["description"] = cobranca["description"]?.DeepClone(),
                ["externalReference"] = cobranca["externalReference"]?.DeepClone(),
                ["split"] = cobranca["split"]?.DeepClone(),
                ["status"] = "PENDING",
                ["invoiceUrl"] = $"https://{request.Host.Host}/asaas/fatura/{id}"
            };

            Cobrancas[id] = resposta;
            return Results.Ok(resposta);
        });

        app.MapGet("asaas/v3/payments/{id}", (string id) =>
            Cobrancas.TryGetValue(id, out var cobranca) ? Results.Ok(cobranca) : Results.NotFound());

        app.MapPut("asaas/v3/payments/{id}", async (string id, HttpRequest request) =>
        {
            if (!Cobrancas.TryGetValue(id, out var cobranca))
                return Results.NotFound();

            var alteracao = (await request.ReadFromJsonAsync<JsonObject>())!;
            cobranca["split"] = alteracao["split"]?.DeepClone();
            return Results.Ok(cobranca);
        });

        app.MapGet("asaas/v3/payments/{id}/pixQrCode", (string id) =>
        {
            if (!Cobrancas.TryGetValue(id, out var cobranca))
                return Results.NotFound();

            var payload = $"PIX-LOCAL|{id}|{cobranca["value"]}";
            return Results.Ok(new JsonObject
            {
                ["encodedImage"] = Convert.ToBase64String(QrCodePng.Desenhar(payload)),
                ["payload"] = payload,
                ["expirationDate"] = $"{cobranca["dueDate"]} 23:59:59"
            });
        });

        app.MapPost("asaas/testes/payments/{id}/receber", (string id) =>
        {
            if (!Cobrancas.TryGetValue(id, out var cobranca))
                return Results.NotFound();

            cobranca["status"] = "RECEIVED";
            return Results.Ok(cobranca);
        });
    }

    private static JsonObject Lista(IEnumerable<JsonObject> itens, string? externalReference)
    {
        var encontrados = itens
            .Where(x => externalReference is null || x["externalReference"]?.GetValue<string>() == externalReference)
            .Select(x => (JsonNode)x.DeepClone());

        return new JsonObject { ["data"] = new JsonArray(encontrados.ToArray()) };
    }

    private static bool PassaLuhn(string numero)
    {
        var soma = 0;
        var dobrar = false;

        for (var i = numero.Length - 1; i >= 0; i--)
        {
            var digito = numero[i] - '0';
            if (dobrar && (digito *= 2) > 9)
                digito -= 9;

            soma += digito;
            dobrar = !dobrar;
        }

        return numero.Length > 0 && numero.All(char.IsDigit) && soma % 10 == 0;
    }

    private static string NovoId(string prefixo) => $"{prefixo}_{Guid.NewGuid():N}";
}
