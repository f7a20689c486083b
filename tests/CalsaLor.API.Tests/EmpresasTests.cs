/*
 * Covers store bank accounts, store messages and WhatsApp contacts through their create, read,
 * update and delete routes. The bank test also shows the rules kept on accounts: only banks 290
 * and 461 are allowed, activating one account turns the store's other account off, and text fields
 * are trimmed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class EmpresasTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    [Fact]
    public async Task Contas_da_loja_so_nos_bancos_290_e_461_e_uma_ativa()
    {
        var empresa = await _cenario.CriarEmpresaAsync();
        var pagBank = await _cenario.CadastrarBancoAsync(empresa.Id, 290);
        // This account is registered active after the PagBank one, so the list below shows PagBank
        // switched off.
        var asaas = await _cenario.CadastrarBancoAsync(empresa.Id, 461, "wallet-loja");

        async Task<JsonElement> ContasAsync() => await _cenario.GetJsonAsync($"api/EmpresasBancos/empresa/{empresa.Id}");
        var contas = await ContasAsync();
        // The list returns the earlier account first, and contas[0] and contas[1] below rely on
        // that order.
        Assert.Equal(new[] { (pagBank, false), (asaas, true) }, contas.EnumerateArray().Select(x => (x.GetProperty("codigo").GetInt32(), x.GetProperty("ativo").GetBoolean())));

        // The spaces around agencia and accountID are trimmed on save, and ativo true here turns
        // the Asaas account off.
        var alteracao = new { codigoDaEmpresa = empresa.Id, codigoDoBanco = 290, ativo = true, agencia = " 0002 ", conta = "999", dv = "1", accountID = " ACCO_LOJA " };
        Assert.Equal(HttpStatusCode.NoContent, (await _cenario.Http.PutAsJsonAsync($"api/EmpresasBancos/{pagBank}/empresa/{empresa.Id}", alteracao)).StatusCode);
        contas = await ContasAsync();
        Assert.Equal(("0002", "ACCO_LOJA", true), (contas[0].GetProperty("agencia").GetString(), contas[0].GetProperty("accountID").GetString(), contas[0].GetProperty("ativo").GetBoolean()));
        Assert.False(contas[1].GetProperty("ativo").GetBoolean());

        var outroBanco = new { codigoDaEmpresa = empresa.Id, codigoDoBanco = 341, ativo = true, agencia = "1", conta = "2", dv = "3" };
        // Bank 341 is refused both on create and on update.
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PostAsJsonAsync("api/EmpresasBancos", outroBanco)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PutAsJsonAsync($"api/EmpresasBancos/{pagBank}/empresa/{empresa.Id}", outroBanco)).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await _cenario.Http.DeleteAsync($"api/EmpresasBancos/{asaas}/empresa/{empresa.Id}")).StatusCode);
        // Deleting the Asaas account leaves only the PagBank row.
        Assert.Equal(pagBank, (await ContasAsync()).EnumerateArray().Single().GetProperty("codigo").GetInt32());
    }

    [Fact]
    public async Task Mensagens_da_loja_sao_criadas_lidas_alteradas_e_excluidas()
    {
        // tipo and mensagem are trimmed, and a message takes no store id.
        var criada = await (await _cenario.Http.PostAsJsonAsync("api/EmpresasMensagens", new { tipo = " Boas-vindas ", mensagem = " Olá! " })).JsonAsync();
        var codigo = criada.GetProperty("codigo").GetInt32();
        Assert.Equal("Boas-vindas", criada.GetProperty("tipo").GetString());
        Assert.Contains(codigo, (await _cenario.GetJsonAsync("api/EmpresasMensagens")).EnumerateArray().Select(x => x.GetProperty("codigo").GetInt32()));

        Assert.Equal(HttpStatusCode.NoContent, (await _cenario.Http.PutAsJsonAsync($"api/EmpresasMensagens/{codigo}", new { tipo = "Aviso", mensagem = "Fechamos às 22h" })).StatusCode);
        // The update answers 204, and the new text is read back.
        Assert.Equal("Fechamos às 22h", (await _cenario.GetJsonAsync($"api/EmpresasMensagens/{codigo}")).GetProperty("mensagem").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await _cenario.Http.DeleteAsync($"api/EmpresasMensagens/{codigo}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _cenario.Http.GetAsync($"api/EmpresasMensagens/{codigo}")).StatusCode);
    }

    [Fact]
    public async Task Contatos_de_WhatsApp_da_loja_sao_mantidos()
    {
        var empresa = await _cenario.CriarEmpresaAsync();
        await (await _cenario.Http.PostAsJsonAsync("api/Whats", new { empresaId = empresa.Id, nome = "Balcão", whatsApp = "11911112222" })).JsonAsync();

        var contato = (await _cenario.GetJsonAsync($"api/Whats/empresa/{empresa.Id}")).EnumerateArray().Single();
        var id = contato.GetProperty("id").GetInt32();
        await _cenario.PutJsonAsync($"api/Whats/{id}", new { empresaId = empresa.Id, nome = "Entregas", whatsApp = "11933334444" });
        contato = (await _cenario.GetJsonAsync($"api/Whats/empresa/{empresa.Id}")).EnumerateArray().Single();
        Assert.Equal(("Entregas", "11933334444"), (contato.GetProperty("nome").GetString(), contato.GetProperty("whatsApp").GetString()));

        // JsonAsync here only checks that the delete succeeded. An empty body gives a default
        // JsonElement.
        await (await _cenario.Http.DeleteAsync($"api/Whats/{id}")).JsonAsync();
        Assert.Equal(0, (await _cenario.GetJsonAsync($"api/Whats/empresa/{empresa.Id}")).GetArrayLength());
        // A second delete of the same id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _cenario.Http.DeleteAsync($"api/Whats/{id}")).StatusCode);
    }
}
