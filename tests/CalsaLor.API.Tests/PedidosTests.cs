/*
 * Integration tests that walk an order through its life over HTTP. The order is created with its
 * items and an expiry window, then a store answers it, which requires an active bank. The client
 * then chooses an answer, payment is confirmed, the order goes out for delivery and is finalized.
 * Expiry and cancellation are covered as well. Each test builds its own orders through Cenario and
 * reads the state back from the order's acompanhamento, respostas, detalhes and list endpoints.
 * Bank code 290 leaves a chosen order waiting for payment, while 461 sends it straight to
 * separation.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class PedidosTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    /// <summary>
    /// A form of receipt of 1 is shown as "Entrega" in the client's order list; other values are
    /// passed when a test needs a form that the store may not offer.
    /// </summary>
    private Task<JsonElement> EscolherAsync(int respostaId, int formaRecebimento = 1) =>
        _cenario.PutJsonAsync("api/Pedidos/respostas/escolher", new { respostaId, formaRecebimento });

    private async Task<string> StatusAsync(int pedidoId) =>
        (await _cenario.GetJsonAsync($"api/Pedidos/{pedidoId}/acompanhamento")).GetProperty("status").GetString()!;

    [Fact]
    public async Task Pedido_criado_com_itens_e_janela_de_expiracao()
    {
        var pedido = await _cenario.CriarPedidoAsync();

        var detalhe = await _cenario.GetJsonAsync($"api/Pedidos/cliente/{pedido.ClienteId}/{pedido.Id}");
        Assert.Equal("Aberto", detalhe.GetProperty("status").GetString());
        Assert.Equal("Rua Augusta, 100 - Consolação", detalhe.GetProperty("endereco").GetString());
        var item = detalhe.GetProperty("itens").EnumerateArray().Single();
        Assert.Equal(("Cerveja Lata", 6), (item.GetProperty("produto").GetString(), item.GetProperty("quantidade").GetInt32()));

        var aberto = await _cenario.GetJsonAsync($"api/Pedidos/cliente/{pedido.ClienteId}/pedido-aberto");
        // A new order's remaining time falls between 1700 and 1800 seconds, so the window is 30
        // minutes less the time the test has taken so far.
        Assert.InRange(aberto.GetProperty("tempoRestanteSegundos").GetInt32(), 1700, 1800);
    }

    [Fact]
    public async Task Loja_responde_com_distancia_taxa_e_prazo_sugeridos_e_precisa_de_banco_ativo()
    {
        var pedido = await _cenario.CriarPedidoAsync();
        var empresa = await _cenario.CriarEmpresaAsync();

        var tela = await _cenario.GetJsonAsync($"api/Pedidos/resposta/{pedido.Id}/{empresa.Id}");
        // The answer screen suggests values derived from the Cenario addresses: 2.98 km distance,
        // a 9-minute lead time and an 8.00 delivery fee.
        Assert.Equal((2.98m, 9, 8m), (tela.GetProperty("distanciaKm").GetDecimal(), tela.GetProperty("prazoSugerido").GetInt32(), tela.GetProperty("taxaEntregaSugerida").GetDecimal()));
        Assert.Equal(6, tela.GetProperty("itens")[0].GetProperty("quantidade").GetInt32());

        // Answering is refused with 400 while the store has no bank, and again once its only bank
        // has been set inactive.
        var semBanco = await _cenario.Http.PostAsJsonAsync("api/Pedidos/responder", new { pedidoId = pedido.Id, empresaId = empresa.Id, valorTotal = 10m, taxaEntrega = 8m, prazoEntregaMinutos = 9 });
        Assert.Equal(HttpStatusCode.BadRequest, semBanco.StatusCode);

        var banco = await _cenario.CadastrarBancoAsync(empresa.Id, 461);
        await _cenario.PutJsonAsync($"api/EmpresasBancos/{banco}/empresa/{empresa.Id}", new { codigoDaEmpresa = empresa.Id, codigoDoBanco = 461, ativo = false, agencia = "1", conta = "2", dv = "3" });
        semBanco = await _cenario.Http.PostAsJsonAsync("api/Pedidos/responder", new { pedidoId = pedido.Id, empresaId = empresa.Id, valorTotal = 10m, taxaEntrega = 8m, prazoEntregaMinutos = 9 });
        Assert.Equal(HttpStatusCode.BadRequest, semBanco.StatusCode);

        // A second, active bank is registered, after which the same answer is accepted.
        await _cenario.CadastrarBancoAsync(empresa.Id, 461);
        await _cenario.ResponderAsync(pedido.Id, empresa);
        var oferta = (await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/respostas")).EnumerateArray().Single();
        // The offer reports the distance as 2980 metres and also as "3,0 km", that is 2.98 rounded
        // to one decimal with a comma separator.
        Assert.Equal((461, 2980, "3,0 km"), (oferta.GetProperty("codigoDoBanco").GetInt32(), oferta.GetProperty("distanciaMetros").GetInt32(), oferta.GetProperty("distancia").GetString()));
    }

    [Fact]
    public async Task Loja_ve_suas_listas_e_os_dados_do_cliente_so_quando_escolhida()
    {
        var (pedido, escolhida, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        var outra = await _cenario.CriarEmpresaAsync();
        await _cenario.CadastrarBancoAsync(outra.Id, 461);
        await _cenario.ResponderAsync(pedido.Id, outra, 40m);

        // Before the client chooses, the store's list shows the order as "Aguardando Cliente" with
        // the 42.5 total.
        var abertos = await _cenario.GetJsonAsync($"api/Pedidos/empresa/{escolhida.Id}");
        var aberto = abertos.EnumerateArray().Single(x => x.GetProperty("pedidoId").GetInt32() == pedido.Id);
        Assert.Equal(("Aguardando Cliente", 42.5m), (aberto.GetProperty("status").GetString(), aberto.GetProperty("valorTotal").GetDecimal()));

        // Before it is chosen, the store sees the total but only a placeholder client name.
        var antesDaEscolha = await _cenario.GetJsonAsync($"api/Pedidos/detalhes/{pedido.Id}/{escolhida.Id}");
        Assert.Equal((42.5m, "Cliente CalsaLor"), (antesDaEscolha.GetProperty("valorTotal").GetDecimal(), antesDaEscolha.GetProperty("cliente").GetString()));

        await EscolherAsync(respostaId);
        // The client's choice followed by payment confirmation is what puts the order in the
        // chosen store's active list, and nowhere else.
        await _cenario.PutJsonAsync($"api/Pedidos/{pedido.Id}/confirmar-pagamento");

        Assert.Contains(pedido.Id, (await _cenario.GetJsonAsync($"api/Pedidos/empresa/{escolhida.Id}/ativos")).EnumerateArray().Select(x => x.GetProperty("pedidoId").GetInt32()));
        Assert.DoesNotContain(pedido.Id, (await _cenario.GetJsonAsync($"api/Pedidos/empresa/{outra.Id}/ativos")).EnumerateArray().Select(x => x.GetProperty("pedidoId").GetInt32()));

        var daEscolhida = await _cenario.GetJsonAsync($"api/Pedidos/detalhes/{pedido.Id}/{escolhida.Id}");
        Assert.Equal(("Ana", "Rua Augusta, 100 - Consolação", 42.5m), (daEscolhida.GetProperty("cliente").GetString(), daEscolhida.GetProperty("enderecoEntrega").GetString(), daEscolhida.GetProperty("valorTotal").GetDecimal()));

        // The store that was not chosen keeps the placeholder name and gets an empty delivery
        // address.
        var daOutra = await _cenario.GetJsonAsync($"api/Pedidos/detalhes/{pedido.Id}/{outra.Id}");
        Assert.Equal(("Cliente CalsaLor", ""), (daOutra.GetProperty("cliente").GetString(), daOutra.GetProperty("enderecoEntrega").GetString()));
    }

    [Fact]
    public async Task Cliente_ve_as_ofertas_e_escolhe_uma_e_as_outras_se_perdem()
    {
        var (pedido, empresa, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        var maisBarata = await _cenario.CriarEmpresaAsync();
        await _cenario.CadastrarBancoAsync(maisBarata.Id, 290);
        // The second store answers with a lower total of 30.
        var outraId = await _cenario.ResponderAsync(pedido.Id, maisBarata, 30m);

        var ofertas = await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/respostas");
        // The cheaper offer is listed first here, ahead of the first store's 42.5 answer.
        Assert.Equal(new[] { outraId, respostaId }, ofertas.EnumerateArray().Select(x => x.GetProperty("id").GetInt32()));

        var escolha = await EscolherAsync(respostaId, 2);
        Assert.Equal(("AguardandoPagamento", 2), (escolha.GetProperty("statusPedido").GetString(), escolha.GetProperty("formaRecebimento").GetInt32()));
        ofertas = await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/respostas");
        // After the choice, the same two offers read Perdida for the unchosen one and Escolhida
        // for the chosen one.
        Assert.Equal(new[] { "Perdida", "Escolhida" }, ofertas.EnumerateArray().Select(x => x.GetProperty("status").GetString()));

        var (outroPedido, _, outraResposta) = await _cenario.PedidoRespondidoAsync(461);
        // Choosing through the path form with no body sends a 461 order straight to EmSeparacao,
        // whereas the 290 order above stopped at AguardandoPagamento.
        await _cenario.PutJsonAsync($"api/Pedidos/respostas/{outraResposta}/escolher");
        Assert.Equal("EmSeparacao", await StatusAsync(outroPedido.Id));
    }

    [Fact]
    public async Task Escolha_recusa_forma_de_recebimento_que_a_loja_nao_oferece()
    {
        // Each pair asks for a form of receipt that the store's retirada/entrega setting does not
        // offer, including a store with no setting at all. Each is refused with 400 and the order
        // stays Aberto.
        foreach (var (retiradaEntrega, formaRecebimento) in new (int?, int)[] { (0, 1), (1, 2), (null, 1), (2, 3) })
        {
            var pedido = await _cenario.CriarPedidoAsync();
            var empresa = await _cenario.CriarEmpresaAsync(retiradaEntrega);
            await _cenario.CadastrarBancoAsync(empresa.Id, 290);
            var respostaId = await _cenario.ResponderAsync(pedido.Id, empresa);

            var resposta = await _cenario.Http.PutAsJsonAsync("api/Pedidos/respostas/escolher", new { respostaId, formaRecebimento });
            Assert.Equal(HttpStatusCode.BadRequest, resposta.StatusCode);
            Assert.Equal("Aberto", await StatusAsync(pedido.Id));
        }
    }

    [Fact]
    public async Task Entrega_sai_e_o_cliente_finaliza_so_depois_do_pagamento()
    {
        var (pedido, _, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        await EscolherAsync(respostaId);

        // The client cannot finalize before payment; the API answers 409 Conflict.
        var antes = await _cenario.Http.PutAsJsonAsync($"api/Pedidos/{pedido.Id}/cliente/{pedido.ClienteId}/finalizar", new { });
        Assert.Equal(HttpStatusCode.Conflict, antes.StatusCode);

        await _cenario.PutJsonAsync($"api/Pedidos/{pedido.Id}/confirmar-pagamento");
        Assert.Equal("EmSeparacao", await StatusAsync(pedido.Id));

        await _cenario.PutJsonAsync($"api/Pedidos/{pedido.Id}/saiu-entrega", new { nomeEntregador = "Zé", tipoVeiculo = 1, placa = "ABC1D23" });
        var acompanhamento = await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/acompanhamento");
        // Vehicle type 1 is returned as "Moto".
        Assert.Equal(("SaiuParaEntrega", "Zé", "Moto"), (acompanhamento.GetProperty("status").GetString(), acompanhamento.GetProperty("nomeEntregador").GetString(), acompanhamento.GetProperty("tipoVeiculo").GetString()));

        await _cenario.PutJsonAsync($"api/Pedidos/{pedido.Id}/cliente/{pedido.ClienteId}/finalizar");
        acompanhamento = await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/acompanhamento");
        Assert.Equal("Finalizado", acompanhamento.GetProperty("status").GetString());
        // Finalizing also records entregueEm, which must not be null afterwards.
        Assert.NotEqual(JsonValueKind.Null, acompanhamento.GetProperty("entregueEm").ValueKind);
    }

    [Fact]
    public async Task Cliente_ve_seus_pedidos_com_loja_pagamento_e_tempo_restante()
    {
        var (pedido, empresa, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        await EscolherAsync(respostaId);
        Assert.True((await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 })).GetProperty("sucesso").GetBoolean());

        var item = (await _cenario.GetJsonAsync($"api/Pedidos/cliente/{pedido.ClienteId}")).EnumerateArray().Single();
        // The client list shows 1 item, 1 offer and the 42.5 total, with the store, the form of
        // receipt, the payment form and the pending payment status.
        Assert.Equal(("AguardandoPagamento", 1, 1, 42.5m), (item.GetProperty("status").GetString(), item.GetProperty("quantidadeItens").GetInt32(), item.GetProperty("quantidadeOfertas").GetInt32(), item.GetProperty("valorTotal").GetDecimal()));
        Assert.Equal((empresa.NomeFantasia, "Entrega", "Pix", "Pendente"), (item.GetProperty("empresaNomeFantasia").GetString(), item.GetProperty("formaRecebimento").GetString(), item.GetProperty("formaPagamento").GetString(), item.GetProperty("statusPagamento").GetString()));

        var detalhes = await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/detalhes-cliente");
        Assert.Equal(empresa.NomeFantasia, detalhes.GetProperty("empresa").GetProperty("nomeFantasia").GetString());
        Assert.Equal(respostaId, detalhes.GetProperty("resposta").GetProperty("respostaPedidoId").GetInt32());
        Assert.Equal("Pix", detalhes.GetProperty("pagamento").GetProperty("formaPagamento").GetString());

        var aberto = await _cenario.GetJsonAsync($"api/Pedidos/cliente/{pedido.ClienteId}/pedido-aberto");
        Assert.Equal((pedido.Id, respostaId, 290), (aberto.GetProperty("pedidoId").GetInt32(), aberto.GetProperty("respostaPedidoId").GetInt32(), aberto.GetProperty("codigoDoBanco").GetInt32()));
        // Once an answer has been chosen and payment started, the open-order endpoint still
        // returns the order with a positive remaining time and the bank code of the chosen answer.
        Assert.InRange(aberto.GetProperty("tempoRestanteSegundos").GetInt32(), 1, 1800);
    }

    [Fact]
    public async Task Pedido_aberto_vencido_expira_com_as_respostas()
    {
        var (pedido, _, _) = await _cenario.PedidoRespondidoAsync(290);
        // The deadline is moved one second into the past directly in the database, so the test
        // does not have to wait 30 minutes.
        await _cenario.Api.NoBancoAsync(context => context.Pedidos.Where(x => x.Id == pedido.Id)
            .ExecuteUpdateAsync(x => x.SetProperty(p => p.ExpiraEm, DateTime.Now.AddSeconds(-1))));

        var aberto = await _cenario.Http.GetAsync($"api/Pedidos/cliente/{pedido.ClienteId}/pedido-aberto");
        // With the deadline gone, the open-order endpoint returns an empty body, the order reads
        // Expirado and its answer reads Expirada.
        Assert.Equal("", await aberto.Content.ReadAsStringAsync());

        Assert.Equal("Expirado", await StatusAsync(pedido.Id));
        Assert.Equal("Expirada", (await _cenario.GetJsonAsync($"api/Pedidos/{pedido.Id}/respostas"))[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task Cancelamento_so_de_pedido_aberto_ou_aguardando_pagamento()
    {
        var (aberto, _, respostaAberta) = await _cenario.PedidoRespondidoAsync(290);
        // Cancelling an open order also expires its answers, and a second cancel is refused with
        // 400.
        var cancelado = await _cenario.PutJsonAsync($"api/Pedidos/{aberto.Id}/cancelar");
        Assert.Equal("Cancelado", cancelado.GetProperty("status").GetString());
        Assert.Equal("Expirada", (await _cenario.GetJsonAsync($"api/Pedidos/{aberto.Id}/respostas"))[0].GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PutAsync($"api/Pedidos/{aberto.Id}/cancelar", null)).StatusCode);

        var (aguardando, _, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        await EscolherAsync(respostaId);
        // An order waiting for payment can be cancelled through its answer id.
        await _cenario.PutJsonAsync($"api/Pedidos/cancelar-por-resposta/{respostaId}");
        Assert.Equal("Cancelado", await StatusAsync(aguardando.Id));

        var (emSeparacao, _, _) = await _cenario.PedidoRespondidoAsync(290);
        // Payment is confirmed without any choice, which moves the order to separation; from
        // there, cancelling is refused.
        await _cenario.PutJsonAsync($"api/Pedidos/{emSeparacao.Id}/confirmar-pagamento");
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PutAsync($"api/Pedidos/{emSeparacao.Id}/cancelar", null)).StatusCode);

        // After the store-side finalize, the cancel refusal mentions "finalizado", and cancelling
        // through the answer of the order already cancelled earlier is refused as well.
        await _cenario.PutJsonAsync($"api/Pedidos/{emSeparacao.Id}/finalizar");
        var finalizado = await _cenario.Http.PutAsync($"api/Pedidos/{emSeparacao.Id}/cancelar", null);
        Assert.Contains("finalizado", await finalizado.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PutAsync($"api/Pedidos/cancelar-por-resposta/{respostaAberta}", null)).StatusCode);
    }
}
