using System.Net;
using System.Net.Http.Json;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class ClientesTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    [Fact]
    public async Task Cadastro_devolve_token_e_recusa_cpf_invalido()
    {
        var json = await (await _cenario.Http.PostAsJsonAsync("api/Clientes/cadastrar", Cenario.NovoCliente())).JsonAsync();
        Assert.True(json.GetProperty("clienteId").GetInt32() > 0);
        Assert.Equal("Ana", json.GetProperty("apelido").GetString());
        Assert.Equal(3, json.GetProperty("token").GetString()!.Split('.').Length);

        var invalido = await _cenario.Http.PostAsJsonAsync("api/Clientes/cadastrar", Cenario.NovoCliente("111.444.777-00"));
        Assert.Equal(HttpStatusCode.BadRequest, invalido.StatusCode);
    }

    [Fact]
    public async Task Login_devolve_token_e_recusa_senha_errada()
    {
        var (id, email) = await _cenario.CadastrarClienteAsync();

        var json = await (await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email = email.ToUpper(), senha = Cenario.Senha })).JsonAsync();
        Assert.Equal(id, json.GetProperty("clienteId").GetInt32());
        Assert.False(string.IsNullOrEmpty(json.GetProperty("token").GetString()));

        var errada = await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email, senha = "outra-senha" });
        Assert.Equal(HttpStatusCode.Unauthorized, errada.StatusCode);
    }
}
