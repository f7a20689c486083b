/*
 * Integration tests for the payment endpoints, run against the shared ApiFactory through a Cenario
 * helper that creates orders already answered by a store. Each test starts from
 * PedidoRespondidoAsync with bank code 290, which the assertions show is routed to PagBank, or
 * 461, which is routed to ASAAS. It then calls the payment start endpoint and checks three things:
 * the JSON reply, the status endpoint and, where masking matters, the stored database row.
 * Refusals are checked by a substring of the returned message, so the wording around that fragment
 * can change without breaking the tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CalsaLor.API.Tests;

/// <summary>
/// Classes in the "api" collection share one ApiFactory fixture, and xUnit runs them one after
/// another rather than in parallel, so data created here can stay visible to later tests.
/// </summary>
[Collection("api")]
public class PagamentosTests(ApiFactory api)
{
    /// <summary>
    /// Compared with the first four bytes of every QR image the API returns; these are the leading
    /// bytes of the PNG file signature, which is enough to tell an image from an error body.
    /// </summary>
    private static readonly byte[] AssinaturaPng = [0x89, (byte)'P', (byte)'N', (byte)'G'];
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own Cenario over the
    /// same shared factory.
    /// </summary>
    private readonly Cenario _cenario = new(api);

    /// <summary>
    /// The defaults make a card request that passes local validation; a test overrides one argument
    /// to reach one refusal. For example, a null encryptedCard gets past validation and is refused
    /// by the gateway, and formaPagamento 3 is refused for debit while a split is set.
    /// </summary>
    private static object Cartao(int respostaPedidoId, int formaPagamento = 2, string? encryptedCard = "ENC-CARTAO-TESTE",
        string? cardHolderName = "Ana Souza", string? cardHolderTaxId = Cenario.CpfValido) =>
        new { respostaPedidoId, formaPagamento, encryptedCard, securityCode = "987", installments = 1, cardHolderName, cardHolderTaxId };

    /// <summary>
    /// Unlike Cartao, this sends the raw card number, expiry and CCV fields used by the ASAAS
    /// direct charge. Only the number can be overridden, to build the too-short and invalid-number
    /// cases.
    /// </summary>
    private static object CartaoAsaas(int respostaPedidoId, string numero = "4111 1111 1111 1111") => new
    {
        respostaPedidoId, formaPagamento = 2, asaasCardNumber = numero, asaasCardExpiryMonth = "12", asaasCardExpiryYear = "30",
        asaasCardCcv = "123", cardHolderName = "Ana Souza", cardHolderTaxId = Cenario.CpfValido
    };

    /// <summary>
    /// Matches only part of the message, so a refusal counts as correct whenever sucesso is false
    /// and the fragment appears anywhere in mensagem.
    /// </summary>
    private static void Recusado(JsonElement resultado, string mensagem)
    {
        Assert.False(resultado.GetProperty("sucesso").GetBoolean());
        Assert.Contains(mensagem, resultado.GetProperty("mensagem").GetString());
    }

    private async Task<string> StatusPagamentoAsync(int respostaId) =>
        (await _cenario.GetJsonAsync($"api/Pagamentos/status/{respostaId}")).GetProperty("status").GetString()!;

    [Fact]
    public async Task Pix_PagBank_envia_o_pedido_e_serve_o_qr_code()
    {
        // Only the answer id is used; the order and the store from the tuple are discarded.
        var (_, _, respostaId) = await _cenario.PedidoRespondidoAsync(290);

        var pix = await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        Assert.True(pix.GetProperty("sucesso").GetBoolean(), pix.GetProperty("mensagem").GetString());
        Assert.Equal("PagBank", pix.GetProperty("gateway").GetString());

        // The teste-order endpoint returns the order as it was sent to the gateway. The first QR
        // code's text there must equal the copy-paste code handed back to the client.
        var order = await _cenario.GetJsonAsync($"api/Pagamentos/teste-order/{pix.GetProperty("gatewayOrderId").GetString()}");
        Assert.Equal(pix.GetProperty("pixCopiaCola").GetString(), order.GetProperty("qrCodes")[0].GetProperty("text").GetString());

        // The image is served by the API itself under the answer id, not under the gateway order
        // id.
        var qrCode = await _cenario.Http.GetAsync($"api/Pagamentos/qrcode/{respostaId}");
        Assert.Equal("image/png", qrCode.Content.Headers.ContentType!.MediaType);
        Assert.Equal(AssinaturaPng, (await qrCode.Content.ReadAsByteArrayAsync())[..4]);
        Assert.Equal("Pendente", await StatusPagamentoAsync(respostaId));

        // A second Pix start creates a newer charge for the same answer. Its pixQrCodePng URL is
        // downloaded with a separate HttpClient, and the bytes must match what the qrcode endpoint
        // now serves, which shows the endpoint follows the latest charge.
        var novoPix = await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        using var stubs = new HttpClient();
        Assert.Equal(await stubs.GetByteArrayAsync(novoPix.GetProperty("pixQrCodePng").GetString()),
            await _cenario.Http.GetByteArrayAsync($"api/Pagamentos/qrcode/{respostaId}"));
    }

    [Fact]
    public async Task Cartao_PagBank_com_chave_sessao_3ds_e_dados_do_cartao_mascarados()
    {
        var (_, _, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        var (_, _, respostaAsaas) = await _cenario.PedidoRespondidoAsync(461);

        // A PagBank answer must expose a non-empty public key, while the same endpoint for an
        // ASAAS answer returns 501 Not Implemented.
        Assert.False(string.IsNullOrEmpty((await _cenario.GetJsonAsync($"api/Pagamentos/public-key/{respostaId}")).GetProperty("publicKey").GetString()));
        Assert.Equal(HttpStatusCode.NotImplemented, (await _cenario.Http.GetAsync($"api/Pagamentos/public-key/{respostaAsaas}")).StatusCode);
        // The 3DS session is created by a POST with no body, and only a non-empty session value is
        // required.
        var sessao = await (await _cenario.Http.PostAsync($"api/Pagamentos/3ds/session/{respostaId}", null)).JsonAsync();
        Assert.False(string.IsNullOrEmpty(sessao.GetProperty("session").GetString()));

        var dados = await _cenario.GetJsonAsync($"api/Pagamentos/3ds/dados/{respostaId}");
        // The three values are compared as one tuple. 42.5 is the answer total that the other
        // tests in these files also expect.
        Assert.Equal(("52998224725", 42.5m, "01304-000"), (dados.GetProperty("cpf").GetString(), dados.GetProperty("valor").GetDecimal(), dados.GetProperty("cep").GetString()));

        var pagamento = await _cenario.IniciarPagamentoAsync(Cartao(respostaId));
        Assert.True(pagamento.GetProperty("sucesso").GetBoolean(), pagamento.GetProperty("mensagem").GetString());
        var orderId = pagamento.GetProperty("gatewayOrderId").GetString()!;
        var order = await _cenario.GetJsonAsync($"api/Pagamentos/teste-order/{orderId}");
        // The card charge is left in IN_ANALYSIS at the gateway, not paid, which is why no status
        // change to Pago is expected here.
        Assert.Equal("IN_ANALYSIS", order.GetProperty("charges")[0].GetProperty("status").GetString());

        // Reads the request JSON stored for this gateway order straight from the database;
        // SingleAsync fails the test if no row or more than one row has this order id.
        var requisicao = await _cenario.Api.NoBancoAsync(context => context.Pagamentos.Where(x => x.GatewayOrderId == orderId).Select(x => x.JsonRequisicao).SingleAsync());
        // Both the encrypted card and the security code must appear as the masked placeholder, and
        // neither raw test value ("ENC-CARTAO-TESTE", "987") may remain anywhere in the stored
        // text.
        Assert.Contains("\"encrypted\": \"***\"", requisicao);
        Assert.Contains("\"security_code\": \"***\"", requisicao);
        Assert.DoesNotContain("ENC-CARTAO-TESTE", requisicao);
        Assert.DoesNotContain("987", requisicao);
    }

    [Fact]
    public async Task Cartao_PagBank_recusa_titular_invalido_e_devolve_a_recusa_do_gateway()
    {
        var (_, _, respostaId) = await _cenario.PedidoRespondidoAsync(290);

        // A formatted CPF that fails validation and a blank holder name are each refused before
        // anything reaches the gateway.
        Recusado(await _cenario.IniciarPagamentoAsync(Cartao(respostaId, cardHolderTaxId: "123.456.789-00")), "CPF válido do titular");
        Recusado(await _cenario.IniciarPagamentoAsync(Cartao(respostaId, cardHolderName: " ")), "nome do titular");

        // With no encrypted card the request gets past local checks and the gateway's refusal is
        // passed back, together with its numeric status 7.
        var recusa = await _cenario.IniciarPagamentoAsync(Cartao(respostaId, encryptedCard: null));
        Recusado(recusa, "NAO AUTORIZADA");
        Assert.Equal(7, recusa.GetProperty("status").GetInt32());

        // After the refused card, a Pix can still be started and the payment reads Pendente, so a
        // refusal does not block the answer.
        await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        Assert.Equal("Pendente", await StatusPagamentoAsync(respostaId));
    }

    [Fact]
    public async Task Pix_Asaas_reusa_a_cobranca_e_o_pagamento_confirmado_leva_o_pedido_a_separacao()
    {
        var (pedido, _, respostaId) = await _cenario.PedidoRespondidoAsync(461);

        var pix = await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        Assert.True(pix.GetProperty("sucesso").GetBoolean(), pix.GetProperty("mensagem").GetString());
        Assert.Equal("ASAAS", pix.GetProperty("gateway").GetString());
        // ASAAS returns the QR image inline as base64 rather than as a URL, so it is decoded
        // before the signature check.
        Assert.Equal(AssinaturaPng, Convert.FromBase64String(pix.GetProperty("pixQrCodeBase64").GetString()!)[..4]);

        var cobranca = pix.GetProperty("gatewayOrderId").GetString();
        // Starting Pix again while the charge is pending returns the same ASAAS charge id instead
        // of opening a new charge.
        var denovo = await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        Assert.Equal(cobranca, denovo.GetProperty("gatewayOrderId").GetString());
        Assert.Equal("Pendente", await StatusPagamentoAsync(respostaId));

        // Once the charge is marked received, the payment must read Pago and the order EmSeparacao
        // straight away; the test does not poll or wait.
        await _cenario.MarcarRecebidaNoAsaasAsync(cobranca!);

        Assert.Equal("Pago", await StatusPagamentoAsync(respostaId));
        Assert.Equal("EmSeparacao", (await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/acompanhamento")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Cartao_Asaas_por_fatura_hospedada_ou_cobranca_direta()
    {
        // With formaPagamento 2 and no card fields, the ASAAS path returns a hosted invoice URL. A
        // later direct card charge on the same answer is refused because that invoice is still
        // pending.
        var (_, _, checkout) = await _cenario.PedidoRespondidoAsync(461);
        var fatura = await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = checkout, formaPagamento = 2 });
        Assert.True(fatura.GetProperty("sucesso").GetBoolean(), fatura.GetProperty("mensagem").GetString());
        Assert.StartsWith("https://", fatura.GetProperty("checkoutUrl").GetString());
        Recusado(await _cenario.IniciarPagamentoAsync(CartaoAsaas(checkout), "203.0.113.7"), "pendente em outro fluxo");

        // A fresh order is needed because the first answer is now tied to the hosted invoice.
        var (_, _, direto) = await _cenario.PedidoRespondidoAsync(461);
        var cobranca = await _cenario.IniciarPagamentoAsync(CartaoAsaas(direto), "203.0.113.7");
        Assert.True(cobranca.GetProperty("sucesso").GetBoolean(), cobranca.GetProperty("mensagem").GetString());
        Assert.Equal("Pendente", await StatusPagamentoAsync(direto));

        await _cenario.MarcarRecebidaNoAsaasAsync(cobranca.GetProperty("gatewayOrderId").GetString()!);
        Assert.Equal("Pago", await StatusPagamentoAsync(direto));
        // After confirmation both the card path and the Pix path are refused, and the status stays
        // Pago.
        Recusado(await _cenario.IniciarPagamentoAsync(CartaoAsaas(direto), "203.0.113.7"), "já foi confirmado");
        Recusado(await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = direto, formaPagamento = 1 }), "já foi confirmado");
        Assert.Equal("Pago", await StatusPagamentoAsync(direto));
    }

    [Fact]
    public async Task Cartao_Asaas_recusa_dados_ruins_ip_local_cartao_invalido_e_segunda_cobranca_pendente()
    {
        var (_, _, respostaId) = await _cenario.PedidoRespondidoAsync(461);

        // Refusals in turn: a truncated number fails the card data check, a local device IP is
        // refused, and a number that differs from the default only in its last digit is rejected
        // as invalid.
        Recusado(await _cenario.IniciarPagamentoAsync(CartaoAsaas(respostaId, "4111 1111"), "203.0.113.7"), "Confira os dados do cartão");
        Recusado(await _cenario.IniciarPagamentoAsync(CartaoAsaas(respostaId), "127.0.0.1"), "IP do dispositivo");
        Recusado(await _cenario.IniciarPagamentoAsync(CartaoAsaas(respostaId, "4111 1111 1111 1112"), "203.0.113.7"), "número do cartão de crédito é inválido");

        // An open ASAAS Pix charge blocks a direct card charge on the same answer, and
        // formaPagamento 3 is reported as not yet available on this path.
        await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        Recusado(await _cenario.IniciarPagamentoAsync(CartaoAsaas(respostaId), "203.0.113.7"), "Já existe uma cobrança ASAAS pendente");
        Recusado(await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 3 }), "ainda não está disponível");
    }

    [Fact]
    public async Task Participacoes_sao_mantidas_e_o_split_valido_acompanha_o_pagamento()
    {
        // Passing "ACCO_LOJA" gives the store's bank an account id, which the split checks require
        // before any payment with a participation can start.
        var (_, empresa, respostaId) = await _cenario.PedidoRespondidoAsync(290, "ACCO_LOJA");
        object Participacao(string tipo, decimal valorFixo, decimal valorPercentual, int? idDaEmpresa = null) =>
            new { idDaEmpresa = idDaEmpresa ?? empresa.Id, codigoDoBanco = 290, split = "SIM", tipoParticipacao = tipo, valorFixo, valorPercentual };

        // A percentage above 100 and a company id that does not exist are each rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PostAsJsonAsync("api/EmpresasParticipacao", Participacao("Percentual", 0, 101))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PostAsJsonAsync("api/EmpresasParticipacao", Participacao("Percentual", 0, 10, 999999))).StatusCode);

        // The participation is created as 10 percent and then replaced by a fixed 5, to check that
        // the PUT changes both the type and the amount.
        var id = (await (await _cenario.Http.PostAsJsonAsync("api/EmpresasParticipacao", Participacao("Percentual", 0, 10))).JsonAsync()).GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.NoContent, (await _cenario.Http.PutAsJsonAsync($"api/EmpresasParticipacao/{id}", Participacao("ValorFixo", 5, 0))).StatusCode);
        var salva = (await _cenario.GetJsonAsync("api/EmpresasParticipacao")).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);
        Assert.Equal(("ValorFixo", 5m), (salva.GetProperty("tipoParticipacao").GetString(), salva.GetProperty("valorFixo").GetDecimal()));
        Assert.Contains(empresa.NomeFantasia, (await _cenario.GetJsonAsync("api/EmpresasParticipacao/empresas")).EnumerateArray().Select(x => x.GetProperty("nomeFantasia").GetString()));

        // With a valid fixed split of 5 on a 42.5 total, the Pix start succeeds.
        var pix = await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        Assert.True(pix.GetProperty("sucesso").GetBoolean(), pix.GetProperty("mensagem").GetString());

        // Delete answers 204, and the id no longer appears in the list.
        Assert.Equal(HttpStatusCode.NoContent, (await _cenario.Http.DeleteAsync($"api/EmpresasParticipacao/{id}")).StatusCode);
        Assert.DoesNotContain(id, (await _cenario.GetJsonAsync("api/EmpresasParticipacao")).EnumerateArray().Select(x => x.GetProperty("id").GetInt32()));
    }

    [Fact]
    public async Task Pagamento_recusa_cada_split_invalido()
    {
        // No account id is given here, so the first payment attempt can fail on the missing store
        // account.
        var (_, empresa, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        object Participacao(string split, string tipo, decimal valorFixo, decimal valorPercentual) =>
            new { idDaEmpresa = empresa.Id, codigoDoBanco = 290, split, tipoParticipacao = tipo, valorFixo, valorPercentual };
        var pix = new { respostaPedidoId = respostaId, formaPagamento = 1 };
        var id = (await (await _cenario.Http.PostAsJsonAsync("api/EmpresasParticipacao", Participacao("SIM", "Percentual", 0, 10))).JsonAsync()).GetProperty("id").GetInt32();

        Recusado(await _cenario.IniciarPagamentoAsync(pix), "Account ID da Conveniência para este banco não está cadastrado");
        // The bank is registered with an account id that the next refusal shows is equal to the
        // configured primary account, so the split is still refused.
        var banco = await _cenario.CadastrarBancoAsync(empresa.Id, 290, "ACCO_PRINCIPAL_LOCAL");
        Recusado(await _cenario.IniciarPagamentoAsync(pix), "deve ser diferente do Account ID principal");
        // Switching to "ACCO_LOJA" clears both account checks, so every refusal in the table below
        // comes from the participation itself.
        await _cenario.PutJsonAsync($"api/EmpresasBancos/{banco}/empresa/{empresa.Id}", new { codigoDaEmpresa = empresa.Id, codigoDoBanco = 290, ativo = true, agencia = "1", conta = "2", dv = "3", accountID = "ACCO_LOJA" });

        // Each case overwrites the same participation. Against the 42.5 total, a fixed value of 0
        // or 50 gets the same message start, a fixed 42.5 leaves nothing for the store, a 0
        // percent is too small, a 100 percent leaves nothing, and an unknown type is rejected.
        var casos = new (object Participacao, string Mensagem)[]
        {
            (Participacao("TALVEZ", "Percentual", 0, 10), "Split desta empresa está inválida"),
            (Participacao("SIM", "ValorFixo", 0, 0), "Valor Fixo do Split deve ser maior que zero"),
            (Participacao("SIM", "ValorFixo", 50, 0), "Valor Fixo do Split deve ser maior que zero"),
            (Participacao("SIM", "ValorFixo", 42.5m, 0), "No PagBank, o Valor Fixo precisa deixar"),
            (Participacao("SIM", "Percentual", 0, 0), "Valor Percentual do Split deve ser maior que zero"),
            (Participacao("SIM", "Percentual", 0, 100), "No PagBank, o percentual precisa deixar"),
            (Participacao("SIM", "Outro", 5, 5), "Tipo da Participação")
        };
        // The cases run in order on one participation, so the last invalid state is still saved
        // when the loop ends.
        foreach (var (participacao, mensagem) in casos)
        {
            await _cenario.PutJsonAsync($"api/EmpresasParticipacao/{id}", participacao);
            Recusado(await _cenario.IniciarPagamentoAsync(pix), mensagem);
        }

        // The valid 10 percent is restored so that the only reason left for refusal is the debit
        // form of payment.
        await _cenario.PutJsonAsync($"api/EmpresasParticipacao/{id}", Participacao("SIM", "Percentual", 0, 10));
        Recusado(await _cenario.IniciarPagamentoAsync(Cartao(respostaId, 3)), "não para cartão de débito");

        // WithWebHostBuilder makes a derived server whose in-memory configuration overrides
        // PagBank:PrimaryAccountId with an empty value; await using disposes that server at the
        // end of the test.
        await using var semContaPrincipal = _cenario.Api.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, configuracao) =>
            configuracao.AddInMemoryCollection(new Dictionary<string, string?> { ["PagBank:PrimaryAccountId"] = "" })));
        var resposta = await semContaPrincipal.CreateClient().PostAsJsonAsync("api/Pagamentos/iniciar", pix);
        Recusado(await resposta.JsonAsync(), "Configure PagBank:PrimaryAccountId");

        // A second participation for the same company and bank, even one with split "NAO", makes
        // the payment fail because more than one participation exists.
        await _cenario.Http.PostAsJsonAsync("api/EmpresasParticipacao", Participacao("NAO", "Percentual", 0, 10));
        Recusado(await _cenario.IniciarPagamentoAsync(pix), "mais de uma participação");
    }
}
