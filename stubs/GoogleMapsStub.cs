// Stand-in for Google's geocoding and routes services. Geocoding answers from the places in
// lugares.json, matching street and city first, then the city alone; an unknown city gets no
// results. Routes answers the distance between the two points it is sent as the north-south plus
// east-west legs of a street grid.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalsaLor.Stubs;

public static class GoogleMapsStub
{
    private const double MetrosPorGrau = 111320;

    private record Lugar(string Rua, string Cidade, string Estado, double Latitude, double Longitude);

    public static void MapGoogleMaps(this WebApplication app)
    {
        var lugares = JsonSerializer.Deserialize<List<Lugar>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lugares.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        app.MapGet("maps/api/geocode/json", (string address) =>
        {
            // The API sends "street, number, city, state, Brasil".
            var partes = address.Split(',', StringSplitOptions.TrimEntries);
            var rua = Normalizar(partes[0]);
            var cidade = partes.Length >= 4 ? Normalizar(partes[^3]) : string.Empty;

            var lugar = lugares.FirstOrDefault(x => Normalizar(x.Cidade) == cidade && x.Rua != "" && Normalizar(x.Rua) == rua)
                ?? lugares.FirstOrDefault(x => Normalizar(x.Cidade) == cidade && x.Rua == "");

            var resultados = new JsonArray();
            if (lugar is not null)
            {
                resultados.Add(new JsonObject
                {
                    ["formatted_address"] = $"{lugar.Rua}, {lugar.Cidade} - {lugar.Estado}".TrimStart(',', ' '),
                    ["geometry"] = new JsonObject
                    {
                        ["location"] = new JsonObject { ["lat"] = lugar.Latitude, ["lng"] = lugar.Longitude }
                    }
                });
            }

            return new JsonObject
            {
                ["results"] = resultados,
                ["status"] = lugar is null ? "ZERO_RESULTS" : "OK"
            };
        });

        app.MapPost("directions/v2:computeRoutes", async (HttpRequest request) =>
        {
            var corpo = (await request.ReadFromJsonAsync<JsonObject>())!;
            var (latOrigem, lngOrigem) = Ponto(corpo["origin"]!);
            var (latDestino, lngDestino) = Ponto(corpo["destination"]!);

            var norteSul = Math.Abs(latDestino - latOrigem) * MetrosPorGrau;
            var lesteOeste = Math.Abs(lngDestino - lngOrigem) * MetrosPorGrau * Math.Cos((latOrigem + latDestino) / 2 * Math.PI / 180);

            return new JsonObject
            {
                ["routes"] = new JsonArray(new JsonObject { ["distanceMeters"] = (int)Math.Round(norteSul + lesteOeste) })
            };
        });
    }

    private static (double Latitude, double Longitude) Ponto(JsonNode ponto)
    {
        var latLng = ponto["location"]!["latLng"]!;
        return (latLng["latitude"]!.GetValue<double>(), latLng["longitude"]!.GetValue<double>());
    }

    private static string Normalizar(string texto)
    {
        var semAcentos = texto.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);

        return new string(semAcentos.ToArray()).ToLowerInvariant();
    }
}
