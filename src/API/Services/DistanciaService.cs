/*
 * Returns the road distance in kilometres between a customer address and a company, caching each
 * result in DistanciasEnderecosEmpresas together with the coordinates it was computed from. A
 * cached row is reused only while both sides' stored latitude and longitude still match the
 * current ones; otherwise it is deleted and recomputed. Computation first asks the routing service
 * configured under GoogleMaps:RoutesUrl and, when that yields nothing, falls back to an estimate
 * from DistanciaHelper, which is stored the same way. The two invalidation methods delete every
 * cached row for one address or one company.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.Entities;
using CalsaLor.API.Helpers;

namespace CalsaLor.API.Services
{
    public class DistanciaService
    {
        private readonly AppDbContext _context;
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public DistanciaService(AppDbContext context, HttpClient httpClient, IConfiguration configuration)
        {
            _context = context;
            _httpClient = httpClient;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns null only when the address id or company id is not found; otherwise it yields a
        /// distance from the cache, the routing service or the local estimate.
        /// </summary>
        public async Task<decimal?> ObterOuCalcularAsync(int enderecoClienteId, int empresaId)
        {
            var endereco = await _context.EnderecosClientes
                .FirstOrDefaultAsync(x => x.Id == enderecoClienteId);

            var empresa = await _context.Empresas
                .FirstOrDefaultAsync(x => x.Id == empresaId);

            if (endereco == null || empresa == null)
                return null;

            var distanciaSalva = await _context.DistanciasEnderecosEmpresas
                .FirstOrDefaultAsync(x =>
                    x.EnderecoClienteId == enderecoClienteId &&
                    x.EmpresaId == empresaId);

            if (distanciaSalva != null)
            {
                // Exact decimal comparison, so any change to either coordinate, however small,
                // makes the cached distance stale.
                bool enderecoMudou =
                    distanciaSalva.LatitudeEndereco != endereco.Latitude ||
                    distanciaSalva.LongitudeEndereco != endereco.Longitude;

                bool empresaMudou =
                    distanciaSalva.LatitudeEmpresa != empresa.Latitude ||
                    distanciaSalva.LongitudeEmpresa != empresa.Longitude;

                if (!enderecoMudou && !empresaMudou)
                    return distanciaSalva.DistanciaKm;

                // The stale row is deleted and committed before recomputing, so the pair ends with
                // one fresh row whether the new value comes from the service or the estimate.
                _context.DistanciasEnderecosEmpresas.Remove(distanciaSalva);
                await _context.SaveChangesAsync();
            }

            var distanciaGoogle = await CalcularGoogleRoutesAsync(
                endereco.Latitude,
                endereco.Longitude,
                empresa.Latitude,
                empresa.Longitude
            );

            // Null here covers a missing API key, a transport failure or timeout, a non-success
            // status, and a response with no route.
            if (distanciaGoogle.HasValue)
            {
                // Storing both coordinate pairs alongside the distance is what lets the next call
                // detect that either side has moved.
                var nova = new DistanciaEnderecoEmpresa
                {
                    EnderecoClienteId = enderecoClienteId,
                    EmpresaId = empresaId,
                    DistanciaKm = distanciaGoogle.Value,
                    LatitudeEndereco = endereco.Latitude,
                    LongitudeEndereco = endereco.Longitude,
                    LatitudeEmpresa = empresa.Latitude,
                    LongitudeEmpresa = empresa.Longitude,
                    CalculadoEm = DateTime.Now
                };

                _context.DistanciasEnderecosEmpresas.Add(nova);
                await _context.SaveChangesAsync();
                return distanciaGoogle.Value;
            }

            // fallback (caso Google falhe)
            var distanciaMetros = DistanciaHelper.CalcularDistanciaMetros(
                endereco.Latitude,
                endereco.Longitude,
                empresa.Latitude,
                empresa.Longitude
            );

            var distanciaPercorridaMetros = DistanciaHelper.AproximarDistanciaPercorrida(distanciaMetros);
            // Metres to kilometres at two decimals; for example 12345 m gives 12.345, and
            // Math.Round's default round-half-to-even rule turns that into 12.34.
            var distanciaFallback = Math.Round((decimal)distanciaPercorridaMetros / 1000m, 2);

            // The estimate is cached just like a routed distance, so later calls return it without
            // retrying the service until a coordinate changes or the row is invalidated.
            var estimativa = new DistanciaEnderecoEmpresa
            {
                EnderecoClienteId = enderecoClienteId,
                EmpresaId = empresaId,
                DistanciaKm = distanciaFallback,
                LatitudeEndereco = endereco.Latitude,
                LongitudeEndereco = endereco.Longitude,
                LatitudeEmpresa = empresa.Latitude,
                LongitudeEmpresa = empresa.Longitude,
                CalculadoEm = DateTime.Now
            };

            _context.DistanciasEnderecosEmpresas.Add(estimativa);
            await _context.SaveChangesAsync();

            return distanciaFallback;
        }

        /// <summary>
        /// Returns the driving distance in kilometres rounded to two decimals, or null in every
        /// failure case so the caller can fall back.
        /// </summary>
        private async Task<decimal?> CalcularGoogleRoutesAsync(
            decimal latitudeOrigem,
            decimal longitudeOrigem,
            decimal latitudeDestino,
            decimal longitudeDestino)
        {
            var apiKey = _configuration["GoogleMaps:ApiKey"];

            // Without a key no request is sent at all and the caller goes straight to the local
            // estimate.
            if (string.IsNullOrWhiteSpace(apiKey))
                return null;

            var body = new
            {
                origin = new
                {
                    location = new
                    {
                        latLng = new
                        {
                            latitude = latitudeOrigem,
                            longitude = longitudeOrigem
                        }
                    }
                },
                destination = new
                {
                    location = new
                    {
                        latLng = new
                        {
                            latitude = latitudeDestino,
                            longitude = longitudeDestino
                        }
                    }
                },
                travelMode = "DRIVE",
                routingPreference = "TRAFFIC_UNAWARE"
            };

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                _configuration["GoogleMaps:RoutesUrl"]
            );

            request.Headers.Add("X-Goog-Api-Key", apiKey);
            // The field mask asks the service to return only routes.distanceMeters, the single
            // value GoogleRoutesResponse maps.
            request.Headers.Add("X-Goog-FieldMask", "routes.distanceMeters");
            request.Content = JsonContent.Create(body);

            HttpResponseMessage response;

            // An unreachable or timed-out routing service also leads to the local estimate.
            try
            {
                response = await _httpClient.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only these two exception types are turned into null; any other exception from
                // SendAsync reaches the caller.
                return null;
            }

            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync();

            // Case-insensitive matching lets the camelCase JSON names routes and distanceMeters
            // bind to the PascalCase properties below.
            var result = System.Text.Json.JsonSerializer.Deserialize<GoogleRoutesResponse>(
                json,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // Only the first route is used; an empty or absent routes list leaves this null.
            var distanceMeters = result?.Routes?.FirstOrDefault()?.DistanceMeters;

            if (!distanceMeters.HasValue)
                return null;

            // Integer metres divided by 1000m give kilometres; for example 8450 m becomes 8.45.
            return Math.Round(distanceMeters.Value / 1000m, 2);
        }

        private class GoogleRoutesResponse
        {
            public List<Route> Routes { get; set; } = new();
        }

        private class Route
        {
            public int DistanceMeters { get; set; }
        }

        /// <summary>
        /// Deletes every cached distance for this address across all companies; when none exist it
        /// returns without calling SaveChangesAsync.
        /// </summary>
        public async Task InvalidarPorEnderecoAsync(int enderecoClienteId)
        {
            var registros = await _context.DistanciasEnderecosEmpresas
                .Where(x => x.EnderecoClienteId == enderecoClienteId)
                .ToListAsync();

            if (registros.Count == 0)
                return;

            _context.DistanciasEnderecosEmpresas.RemoveRange(registros);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Deletes every cached distance for this company across all addresses; when none exist it
        /// returns without calling SaveChangesAsync.
        /// </summary>
        public async Task InvalidarPorEmpresaAsync(int empresaId)
        {
            var registros = await _context.DistanciasEnderecosEmpresas
                .Where(x => x.EmpresaId == empresaId)
                .ToListAsync();

            if (registros.Count == 0)
                return;

            _context.DistanciasEnderecosEmpresas.RemoveRange(registros);
            await _context.SaveChangesAsync();
        }
    }
}
