/*
 * Turns a postal address into latitude and longitude by calling the geocoding endpoint configured
 * under GoogleMaps:GeocodingUrl and reading its first result. The query text is street, number,
 * city and state followed by "Brasil", percent-encoded, with the API key appended as a query
 * parameter. A non-success status or an empty result list yields null.
 */
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalsaLor.API.Services
{
    public class GeolocalizacaoService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public GeolocalizacaoService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _configuration = configuration;
        }

        public async Task<(decimal Latitude, decimal Longitude)?> ObterCoordenadas(
            string logradouro,
            string numero,
            string cidade,
            string uf,
            string cep)
        {
            var endereco = $"{logradouro}, {numero}, {cidade}, {uf}, Brasil";
            var apiKey = _configuration["GoogleMaps:ApiKey"];

            var url =
                $"{_configuration["GoogleMaps:GeocodingUrl"]}?address={Uri.EscapeDataString(endereco)}&key={apiKey}";

            // Exceptions thrown by GetAsync are not caught here, so network failures reach the
            // caller rather than becoming null.
            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync();

            // Default options are case-sensitive, which is why the nested classes use the
            // lowercase JSON names results, geometry, location, lat and lng.
            var data = JsonSerializer.Deserialize<GoogleGeocodingResponse>(json);

            // When several candidates come back, only the first one is used.
            var result = data?.results?.FirstOrDefault();

            if (result == null)
                return null;

            return (
                result.geometry.location.lat,
                result.geometry.location.lng
            );
        }

        private class GoogleGeocodingResponse
        {
            public List<Result> results { get; set; } = new();
        }

        private class Result
        {
            public Geometry geometry { get; set; } = new();
        }

        private class Geometry
        {
            public Location location { get; set; } = new();
        }

        private class Location
        {
            /// <summary>
            /// Declared as decimal so the JSON numbers are read straight into decimal.
            /// </summary>
            public decimal lat { get; set; }
            public decimal lng { get; set; }
        }
    }
}
