/*
 * Runs the customer routes end to end: registration and login with their refusals, the customer
 * list and detail, profile updates with an optional password change, and the customer-screen
 * addresses with their single principal flag. Each test registers its own customers through
 * Cenario, so emails never clash in the shared database. Access is checked three ways: the owner
 * succeeds, an anonymous client gets 401 and another registered customer gets 403.
 */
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
        // The token has three dot-separated segments, the shape of a JWT.
        Assert.Equal(3, json.GetProperty("token").GetString()!.Split('.').Length);

        // This is the same data with another CPF, and the API answers it with 400.
        var invalido = await _cenario.Http.PostAsJsonAsync("api/Clientes/cadastrar", Cenario.NovoCliente("111.444.777-00"));
        Assert.Equal(HttpStatusCode.BadRequest, invalido.StatusCode);
    }

    [Fact]
    public async Task Cadastro_recusa_email_repetido_e_termos_nao_aceitos()
    {
        // The first customer owns this email. Sending it upper-cased below must still clash.
        var (_, email) = await _cenario.CadastrarClienteAsync();
        var repetido = await _cenario.Http.PostAsJsonAsync("api/Clientes/cadastrar", new
        {
            nome = "Outra", sobrenome = "Pessoa", cpf = Cenario.CpfValido, whatsApp = "11", email = email.ToUpper(),
            senha = "x1234567", aceitouTermosUso = true, aceitouPoliticaPrivacidade = true
        });
        // Every customer in these tests shares CpfValido and registers fine, so this 400 comes
        // from the repeated email, which is compared without regard to case.
        Assert.Equal(HttpStatusCode.BadRequest, repetido.StatusCode);

        var novoEmail = $"termos.{Guid.NewGuid():N}@exemplo.test";
        // Each attempt leaves one of the two acceptances false, and both use the same fresh email.
        foreach (var (termos, politica) in new[] { (false, true), (true, false) })
        {
            var recusado = await _cenario.Http.PostAsJsonAsync("api/Clientes/cadastrar", new
            {
                nome = "Rui", sobrenome = "Dias", cpf = Cenario.CpfValido, whatsApp = "11", email = novoEmail,
                senha = "x1234567", aceitouTermosUso = termos, aceitouPoliticaPrivacidade = politica
            });
            Assert.Equal(HttpStatusCode.BadRequest, recusado.StatusCode);
        }

        var login = await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email = novoEmail, senha = "x1234567" });
        // A 401 for the fresh email shows that neither refused registration created an account.
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
    }

    [Fact]
    public async Task Login_devolve_token_e_recusa_senha_errada()
    {
        var (id, email) = await _cenario.CadastrarClienteAsync();

        // Login finds the customer whatever the case of the email.
        var json = await (await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email = email.ToUpper(), senha = Cenario.Senha })).JsonAsync();
        Assert.Equal(id, json.GetProperty("clienteId").GetInt32());
        Assert.False(string.IsNullOrEmpty(json.GetProperty("token").GetString()));

        var errada = await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email, senha = "outra-senha" });
        Assert.Equal(HttpStatusCode.Unauthorized, errada.StatusCode);
    }

    [Fact]
    public async Task Lista_e_detalhe_contam_os_enderecos_do_cliente()
    {
        var (id, email) = await _cenario.CadastrarClienteAsync();
        await _cenario.CadastrarEnderecoAsync(id);
        await _cenario.CadastrarEnderecoAsync(id, "Rua Oscar Freire");

        var lista = await _cenario.GetJsonAsync("api/Clientes");
        // The list holds customers from every test in the collection, so the one registered here
        // is picked by id.
        var cliente = lista.EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);
        Assert.Equal(2, cliente.GetProperty("quantidadeEnderecos").GetInt32());
        Assert.Equal(email, cliente.GetProperty("email").GetString());

        var detalhe = await _cenario.GetJsonAsync($"api/Clientes/{id}");
        // The CPF was sent with its mask and comes back as digits only.
        Assert.Equal("52998224725", detalhe.GetProperty("cpf").GetString());
        // The test relies on no customer with id 999999 existing in this database.
        Assert.Equal(HttpStatusCode.NotFound, (await _cenario.Http.GetAsync("api/Clientes/999999")).StatusCode);

        var anonimo = _cenario.Api.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonimo.GetAsync("api/Clientes")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonimo.GetAsync($"api/Clientes/{id}")).StatusCode);
        // Another customer's token is authenticated but does not belong to the owner, so the
        // answer is 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _cenario.OutroClienteAsync()).GetAsync($"api/Clientes/{id}")).StatusCode);
    }

    [Fact]
    public async Task Atualizacao_usa_o_nome_sem_apelido_e_troca_a_senha_quando_informada()
    {
        var (id, email) = await _cenario.CadastrarClienteAsync();

        // The name is trimmed, and the empty apelido falls back to it, giving Beatriz.
        await _cenario.PutJsonAsync($"api/Clientes/{id}", new { nome = " Beatriz ", sobrenome = "Souza", apelido = "", whatsApp = "11977776666", novaSenha = "nova-senha" });

        var detalhe = await _cenario.GetJsonAsync($"api/Clientes/{id}");
        Assert.Equal("Beatriz", detalhe.GetProperty("apelido").GetString());
        // After novaSenha the old password is refused and the new one works.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email, senha = Cenario.Senha })).StatusCode);
        await (await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email, senha = "nova-senha" })).JsonAsync();

        // There is no novaSenha here, so the password stays as set above.
        await _cenario.PutJsonAsync($"api/Clientes/{id}", new { nome = "Bia", sobrenome = "Souza", apelido = "Bibi", whatsApp = "11977776666" });
        Assert.Equal("Bibi", (await _cenario.GetJsonAsync($"api/Clientes/{id}")).GetProperty("apelido").GetString());

        var alheia = new { nome = "Outra", sobrenome = "Pessoa", whatsApp = "11", novaSenha = "senha-tomada" };
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _cenario.OutroClienteAsync()).PutAsJsonAsync($"api/Clientes/{id}", alheia)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _cenario.Api.CreateClient().PutAsJsonAsync($"api/Clientes/{id}", alheia)).StatusCode);
        // Login still works with nova-senha. So neither the refused updates carrying senha-tomada
        // nor the update without novaSenha changed the password.
        await (await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email, senha = "nova-senha" })).JsonAsync();
    }

    [Fact]
    public async Task Enderecos_da_tela_do_cliente_mantem_um_principal_e_inativam()
    {
        var (id, _) = await _cenario.CadastrarClienteAsync();
        // Both addresses ask to be principal, and the second takes the flag from the first.
        foreach (var (nome, principal) in new[] { ("Casa", true), ("Trabalho", true) })
        {
            await (await _cenario.Http.PostAsJsonAsync("api/Clientes/enderecos", new
            {
                clienteId = id, nome, rua = "Rua Augusta", numero = "1", bairro = "Centro", cidade = "São Paulo", estado = "SP",
                cep = "01304-000", latitude = -23.55m, longitude = -46.65m, principal
            })).JsonAsync();
        }

        var enderecos = await _cenario.GetJsonAsync($"api/Clientes/{id}/enderecos");
        // The list puts the principal first, so Trabalho precedes Casa and Casa sits at index 1.
        Assert.Equal(new[] { "Trabalho", "Casa" }, enderecos.EnumerateArray().Select(x => x.GetProperty("nome").GetString()));
        Assert.Single(enderecos.EnumerateArray(), x => x.GetProperty("principal").GetBoolean());

        var casa = enderecos[1].GetProperty("id").GetInt32();
        var outro = await _cenario.OutroClienteAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.GetAsync($"api/Clientes/{id}/enderecos")).StatusCode);
        // The body lacks most address fields, yet the answer is 403, not 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.PostAsJsonAsync("api/Clientes/enderecos", new { clienteId = id, nome = "Outra", principal = true })).StatusCode);
        foreach (var acao in new[] { "principal", "inativar" })
            Assert.Equal(HttpStatusCode.Forbidden, (await outro.PutAsync($"api/Clientes/enderecos/{casa}/{acao}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _cenario.Api.CreateClient().GetAsync($"api/Clientes/{id}/enderecos")).StatusCode);

        // Marking Casa moves the single principal flag away from Trabalho.
        await _cenario.PutJsonAsync($"api/Clientes/enderecos/{casa}/principal");
        enderecos = await _cenario.GetJsonAsync($"api/Clientes/{id}/enderecos");
        Assert.Equal(casa, enderecos.EnumerateArray().Single(x => x.GetProperty("principal").GetBoolean()).GetProperty("id").GetInt32());

        await _cenario.PutJsonAsync($"api/Clientes/enderecos/{casa}/inativar");
        // An inactivated address drops out of the list, leaving only Trabalho.
        Assert.Equal("Trabalho", (await _cenario.GetJsonAsync($"api/Clientes/{id}/enderecos")).EnumerateArray().Single().GetProperty("nome").GetString());
    }
}
