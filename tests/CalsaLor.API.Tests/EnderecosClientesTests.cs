/*
 * Checks the customer-address routes and the saved store-to-address distances. Addresses are
 * geocoded through the Maps stub when saved. The principal flag moves as addresses change or are
 * removed, and a customer's last address cannot be deleted. A distance is computed once for each
 * address and store and kept in DistanciasEnderecosEmpresas. It is dropped when the address
 * changes and computed again on the next request.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class EnderecosClientesTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    [Fact]
    public async Task Enderecos_recebem_coordenadas_o_primeiro_e_principal_e_o_ultimo_ativo_fica()
    {
        var (clienteId, _) = await _cenario.CadastrarClienteAsync();

        var augusta = await (await _cenario.Http.PostAsJsonAsync("api/EnderecosClientes", Cenario.NovoEndereco(clienteId))).JsonAsync();
        // Rua Augusta in São Paulo gets these coordinates from the Maps stub.
        Assert.Equal(-23.5532m, augusta.GetProperty("latitude").GetDecimal());
        Assert.Equal(-46.6553m, augusta.GetProperty("longitude").GetDecimal());

        var desconhecida = await (await _cenario.Http.PostAsJsonAsync("api/EnderecosClientes", Cenario.NovoEndereco(clienteId, "Estrada Velha", "Cidade Inexistente"))).JsonAsync();
        // An address the stub cannot place is still saved, with latitude 0.
        Assert.Equal(0m, desconhecida.GetProperty("latitude").GetDecimal());

        var lista = await _cenario.GetJsonAsync($"api/EnderecosClientes/cliente/{clienteId}");
        Assert.Equal(2, lista.GetArrayLength());
        // The first address became principal and is listed first.
        Assert.Equal(augusta.GetProperty("id").GetInt32(), lista[0].GetProperty("id").GetInt32());
        Assert.True(lista[0].GetProperty("principal").GetBoolean());
        Assert.False(lista[1].GetProperty("principal").GetBoolean());

        var id = desconhecida.GetProperty("id").GetInt32();
        var outro = await _cenario.OutroClienteAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.GetAsync($"api/EnderecosClientes/cliente/{clienteId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.PostAsJsonAsync("api/EnderecosClientes", Cenario.NovoEndereco(clienteId))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.PutAsJsonAsync($"api/EnderecosClientes/{id}", Cenario.NovoEndereco(clienteId))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.DeleteAsync($"api/EnderecosClientes/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _cenario.Api.CreateClient().GetAsync($"api/EnderecosClientes/cliente/{clienteId}")).StatusCode);

        // Changing the street makes the API geocode again, and principal true moves the flag to
        // this address.
        await _cenario.PutJsonAsync($"api/EnderecosClientes/{id}", new
        {
            nome = "Trabalho", rua = "Avenida Paulista", numero = "1000", bairro = "Bela Vista", cidade = "São Paulo", estado = "SP", cep = "01310-100", principal = true
        });
        lista = await _cenario.GetJsonAsync($"api/EnderecosClientes/cliente/{clienteId}");
        Assert.Equal(id, lista[0].GetProperty("id").GetInt32());
        // The new latitude comes from geocoding Avenida Paulista.
        Assert.Equal(-23.5614m, lista[0].GetProperty("latitude").GetDecimal());

        await (await _cenario.Http.DeleteAsync($"api/EnderecosClientes/{id}")).JsonAsync();
        lista = await _cenario.GetJsonAsync($"api/EnderecosClientes/cliente/{clienteId}");
        // Deleting the principal address passes the flag to the one left.
        Assert.True(lista.EnumerateArray().Single().GetProperty("principal").GetBoolean());

        var ultimo = await _cenario.Http.DeleteAsync($"api/EnderecosClientes/{augusta.GetProperty("id").GetInt32()}");
        // The last remaining address cannot be deleted.
        Assert.Equal(HttpStatusCode.BadRequest, ultimo.StatusCode);
    }

    [Fact]
    public async Task Distancia_salva_e_reusada_e_recalculada_quando_o_endereco_muda()
    {
        var pedido = await _cenario.CriarPedidoAsync();
        var empresa = await _cenario.CriarEmpresaAsync();
        var rota = $"api/Pedidos/resposta/{pedido.Id}/{empresa.Id}";

        // The routes stub gives 2.98 km between Rua Augusta and the store that CriarEmpresaAsync
        // builds.
        Assert.Equal(2.98m, (await _cenario.GetJsonAsync(rota)).GetProperty("distanciaKm").GetDecimal());
        var salva = await _cenario.Api.NoBancoAsync(context => context.DistanciasEnderecosEmpresas.SingleAsync(x => x.EnderecoClienteId == pedido.EnderecoClienteId));

        Assert.Equal(2.98m, (await _cenario.GetJsonAsync(rota)).GetProperty("distanciaKm").GetDecimal());
        var reusada = await _cenario.Api.NoBancoAsync(context => context.DistanciasEnderecosEmpresas.SingleAsync(x => x.EnderecoClienteId == pedido.EnderecoClienteId));
        // The same Id and CalculadoEm show that the second request read the saved row instead of
        // computing it again.
        Assert.Equal((salva.Id, salva.CalculadoEm), (reusada.Id, reusada.CalculadoEm));

        await _cenario.PutJsonAsync($"api/EnderecosClientes/{pedido.EnderecoClienteId}", new
        {
            nome = "Casa", rua = "Avenida Paulista", numero = "1000", bairro = "Bela Vista", cidade = "São Paulo", estado = "SP", cep = "01310-100", principal = true
        });
        // Saving the address with a new street deletes its stored distances.
        Assert.Equal(0, await _cenario.Api.NoBancoAsync(context => context.DistanciasEnderecosEmpresas.CountAsync(x => x.EnderecoClienteId == pedido.EnderecoClienteId)));

        // The distance is recomputed from the Paulista coordinates, giving 2.13 km.
        Assert.Equal(2.13m, (await _cenario.GetJsonAsync(rota)).GetProperty("distanciaKm").GetDecimal());

        // This derived factory points the routes URL away from the stub, and await using disposes
        // its host when the test ends.
        await using var rotasForaDoAr = _cenario.Api.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, configuracao) =>
            configuracao.AddInMemoryCollection(new Dictionary<string, string?> { ["GoogleMaps:RoutesUrl"] = "http://127.0.0.1:9/" })));
        // The store is new, so no saved distance exists for it and one must be produced.
        var outraEmpresa = await _cenario.CriarEmpresaAsync();
        var estimativa = await (await rotasForaDoAr.CreateClient().GetAsync($"api/Pedidos/resposta/{pedido.Id}/{outraEmpresa.Id}")).JsonAsync();
        // With the routes URL changed, the request still succeeds for a store created through the
        // main factory and returns a positive distance.
        Assert.True(estimativa.GetProperty("distanciaKm").GetDecimal() > 0);
    }
}
