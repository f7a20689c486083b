/*
 * Checks the store dashboard's counters and its daily tip, then the paid-orders report with each
 * of its filters. The report test goes through the real payment path. Payments start through the
 * API, the Asaas stub is told that one charge was received, and only that order then appears in
 * the report.
 */
using System.Net;
using CalsaLor.API.Entities;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class DashboardRelatoriosTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    [Fact]
    public async Task Painel_da_loja_conta_respostas_vitorias_e_faturamento_e_da_uma_dica_ativa()
    {
        // Bank 290 gives the store an active account before it answers.
        var (_, empresa, respostaId) = await _cenario.PedidoRespondidoAsync(290);
        var outro = await _cenario.CriarPedidoAsync();
        await _cenario.ResponderAsync(outro.Id, empresa, 30m);
        // Only the first answer is chosen. The second, worth 30, stays unchosen.
        await _cenario.PutJsonAsync("api/Pedidos/respostas/escolher", new { respostaId, formaRecebimento = 1 });

        var painel = await _cenario.GetJsonAsync($"api/Dashboard/conveniencia/{empresa.Id}");
        // The store sent two answers and won one. faturamento is 42.5, the chosen answer's total
        // alone, not 42.5 plus 30.
        Assert.Equal((2, 1, 42.5m, "Aprovada"), (painel.GetProperty("respostasEnviadas").GetInt32(), painel.GetProperty("pedidosGanhos").GetInt32(), painel.GetProperty("faturamento").GetDecimal(), painel.GetProperty("statusConveniencia").GetString()));
        // pedidosRecebidos is only checked from below, because other tests in the collection add
        // orders to the same database.
        Assert.True(painel.GetProperty("pedidosRecebidos").GetInt32() >= 2);

        await _cenario.Api.NoBancoAsync(context =>
        {
            // One inactive and one active tip are stored, and only the active text may come back.
            context.DicasSistema.AddRange(new DicaSistema { Texto = "Dica antiga", Ativa = false }, new DicaSistema { Texto = "Responda rápido.", Ativa = true });
            return Task.FromResult(0);
        });
        Assert.Equal("Responda rápido.", (await _cenario.GetJsonAsync("api/Dashboard/dica")).GetProperty("texto").GetString());
    }

    [Fact]
    public async Task Relatorio_lista_so_pedidos_pagos_com_filtros()
    {
        // The store is in Campinas while the customer's address is in São Paulo, so
        // cidade=Campinas below matches on the store's city.
        var empresa = await _cenario.CriarEmpresaAsync(cidade: "Campinas");
        await _cenario.CadastrarBancoAsync(empresa.Id, 461);
        var pago = await _cenario.CriarPedidoAsync();
        var respostaPaga = await _cenario.ResponderAsync(pago.Id, empresa);
        var pendente = await _cenario.CriarPedidoAsync();
        var respostaPendente = await _cenario.ResponderAsync(pendente.Id, empresa);

        foreach (var respostaId in new[] { respostaPaga, respostaPendente })
            await _cenario.IniciarPagamentoAsync(new { respostaPedidoId = respostaId, formaPagamento = 1 });
        // gatewayOrderId is the charge id that the Asaas stub knows.
        var cobranca = (await _cenario.GetJsonAsync($"api/Pagamentos/status/{respostaPaga}")).GetProperty("gatewayOrderId").GetString()!;
        await _cenario.MarcarRecebidaNoAsaasAsync(cobranca);
        Assert.Equal("Pago", (await _cenario.GetJsonAsync($"api/Pagamentos/status/{respostaPaga}")).GetProperty("status").GetString());

        async Task<int[]> RelatorioAsync(string filtros) =>
            (await _cenario.GetJsonAsync($"api/Relatorios/pedidos-pagos?empresaId={empresa.Id}&{filtros}")).EnumerateArray().Select(x => x.GetProperty("respostaPedidoId").GetInt32()).ToArray();

        var hoje = DateTime.Now.ToString("yyyy-MM-dd");
        // With only the store filter, the pending order is left out and exactly one row remains.
        var linha = (await _cenario.GetJsonAsync($"api/Relatorios/pedidos-pagos?empresaId={empresa.Id}")).EnumerateArray().Single();
        Assert.Equal((respostaPaga, "Ana Souza", 42.5m), (linha.GetProperty("respostaPedidoId").GetInt32(), linha.GetProperty("nomeCliente").GetString(), linha.GetProperty("valorTotal").GetDecimal()));
        // All filters together still match: today's date, the store's city, UF SP and Regiao 3
        // from CriarEmpresaAsync.
        Assert.Equal(new[] { respostaPaga }, await RelatorioAsync($"dataInicial={hoje}&dataFinal={hoje}&cidade=Campinas&uf=SP&regiao=3"));
        Assert.Empty(await RelatorioAsync("cidade=Recife"));
        Assert.Empty(await RelatorioAsync("uf=PE"));
        Assert.Empty(await RelatorioAsync("regiao=1"));
        Assert.Empty(await RelatorioAsync($"dataInicial={DateTime.Now.AddDays(1):yyyy-MM-dd}"));
        Assert.Empty(await RelatorioAsync($"dataFinal={DateTime.Now.AddDays(-1):yyyy-MM-dd}"));

        // A start date after the end date is refused with 400.
        var invertido = await _cenario.Http.GetAsync($"api/Relatorios/pedidos-pagos?dataInicial={hoje}&dataFinal={DateTime.Now.AddDays(-1):yyyy-MM-dd}");
        Assert.Equal(HttpStatusCode.BadRequest, invertido.StatusCode);
    }
}
