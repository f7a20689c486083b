/*
 * Integration tests for the password-recovery endpoints, sharing the "api" collection fixture.
 * Requests go over HTTP through the scenario helper, while tokens are read from the database
 * through NoBancoAsync and expiry dates are changed there directly.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class RecuperacaoSenhaTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    private async Task<string> SolicitarAsync(string email)
    {
        await (await _cenario.Http.PostAsJsonAsync("api/RecuperacaoSenha", new { email })).JsonAsync();
        // Takes the row with the highest Id for this email, so after repeated requests it returns
        // the newest token.
        return await _cenario.Api.NoBancoAsync(context => context.RecuperacoesSenha
            .Where(x => x.Cliente.Email == email)
            .OrderByDescending(x => x.Id)
            .Select(x => x.Token)
            .FirstAsync());
    }

    /// <summary>
    /// The confirmation defaults to the new password, so only the mismatch case has to pass it.
    /// </summary>
    private Task<HttpResponseMessage> RedefinirAsync(string token, string novaSenha, string? confirmarSenha = null) =>
        _cenario.Http.PostAsJsonAsync("api/RecuperacaoSenha/redefinir", new { token, novaSenha, confirmarSenha = confirmarSenha ?? novaSenha });

    [Fact]
    public async Task Recuperacao_envia_o_link_e_redefine_a_senha()
    {
        var (_, email) = await _cenario.CadastrarClienteAsync();
        var token = await SolicitarAsync(email);

        // The path to the sent-mail log comes from the CALSALOR_SMTP_LOG environment variable; the
        // reset link in it must carry the stored token.
        var mensagens = await File.ReadAllTextAsync(Environment.GetEnvironmentVariable("CALSALOR_SMTP_LOG")!);
        Assert.Contains($"resetar-senha?token={token}", mensagens);

        await (await RedefinirAsync(token, "senha-nova")).JsonAsync();
        await (await _cenario.Http.PostAsJsonAsync("api/Clientes/login", new { email, senha = "senha-nova" })).JsonAsync();
    }

    [Fact]
    public async Task Redefinicao_recusa_token_desconhecido_senhas_ruins_e_tokens_usados_inativos_ou_vencidos()
    {
        var (_, email) = await _cenario.CadastrarClienteAsync();
        // Two requests are made so that the older token can later be shown as superseded by the
        // newer one.
        var antigo = await SolicitarAsync(email);
        var token = await SolicitarAsync(email);

        async Task Recusa(Task<HttpResponseMessage> chamada, string mensagem)
        {
            var resposta = await chamada;
            Assert.Equal(HttpStatusCode.BadRequest, resposta.StatusCode);
            Assert.Contains(mensagem, await resposta.Content.ReadAsStringAsync());
        }

        // These refusals run while the token is still unused, so each one fails on its own check
        // rather than on reuse.
        await Recusa(RedefinirAsync("desconhecido", "senha-nova"), "Token inválido");
        await Recusa(RedefinirAsync(token, "senha-nova", "outra-senha"), "não conferem");
        await Recusa(RedefinirAsync(token, "12345"), "pelo menos 6");
        await Recusa(RedefinirAsync(antigo, "senha-nova"), "não é mais válido");

        await (await RedefinirAsync(token, "senha-nova")).JsonAsync();
        // After one successful reset, the same token must be refused.
        await Recusa(RedefinirAsync(token, "senha-nova"), "não é mais válido");

        var vencido = await SolicitarAsync(email);
        // Moving the expiry one minute into the past makes this fresh token expired without
        // waiting.
        await _cenario.Api.NoBancoAsync(context => context.RecuperacoesSenha
            .Where(x => x.Token == vencido)
            .ExecuteUpdateAsync(x => x.SetProperty(r => r.DataExpiracao, DateTime.Now.AddMinutes(-1))));
        await Recusa(RedefinirAsync(vencido, "senha-nova"), "expirou");
    }
}
