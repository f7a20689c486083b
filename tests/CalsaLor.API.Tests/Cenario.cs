using System.Net.Http.Json;

namespace CalsaLor.API.Tests;

/// <summary>
/// Sets up customers through the API's routes, as the app does.
/// </summary>
public class Cenario
{
    public const string CpfValido = "529.982.247-25";
    public const string Senha = "segredo123";

    public Cenario(ApiFactory api)
    {
        Api = api;
        Http = api.CreateClient();
    }

    public ApiFactory Api { get; }
    public HttpClient Http { get; }

    public static object NovoCliente(string? cpf = CpfValido) => new
    {
        nome = "Ana",
        sobrenome = "Souza",
        cpf,
        whatsApp = "(11) 98888-7777",
        email = $"ana.{Guid.NewGuid():N}@exemplo.test",
        senha = Senha,
        aceitouTermosUso = true,
        aceitouPoliticaPrivacidade = true
    };

    public async Task<(int Id, string Email)> CadastrarClienteAsync()
    {
        var json = await (await Http.PostAsJsonAsync("api/Clientes/cadastrar", NovoCliente())).JsonAsync();
        return (json.GetProperty("clienteId").GetInt32(), json.GetProperty("email").GetString()!);
    }
}
