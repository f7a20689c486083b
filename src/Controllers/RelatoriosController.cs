/*
 * Serves an admin report of order responses that have a paid payment, filtered by payment date
 * range and by company, city, state or region. Payments are filtered first, then a response is
 * kept when any matching payment points to it, so it appears once even with several paid payments.
 * Results are sorted newest response first and shaped into DTOs within the database query.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Enums;

namespace CalsaLor.Controllers;

[ApiController]
[Route("api/[controller]")]
public class RelatoriosController : ControllerBase
{
    private readonly AppDbContext _context;

    public RelatoriosController(AppDbContext context)
    {
        _context = context;
    }

    [HttpGet("pedidos-pagos")]
    public async Task<ActionResult<List<PedidoPagoAdminDto>>> ObterPedidosPagos(
        [FromQuery] DateTime? dataInicial,
        [FromQuery] DateTime? dataFinal,
        [FromQuery] int? empresaId,
        [FromQuery] string? cidade,
        [FromQuery] string? uf,
        [FromQuery] int? regiao)
    {
        // Only calendar dates are compared, so equal days with different times pass.
        if (dataInicial.HasValue && dataFinal.HasValue && dataInicial.Value.Date > dataFinal.Value.Date)
            return BadRequest("A data inicial não pode ser posterior à data final.");

        var pagamentosPagos = _context.Pagamentos
            .Where(pagamento => pagamento.Status == PagamentoStatus.Pago && pagamento.PagoEm.HasValue);

        if (dataInicial.HasValue)
        {
            var inicio = dataInicial.Value.Date;
            pagamentosPagos = pagamentosPagos.Where(pagamento => pagamento.PagoEm >= inicio);
        }

        if (dataFinal.HasValue)
        {
            // Adding a day and comparing with less-than keeps payments made at any time on the
            // final date.
            var fimExclusivo = dataFinal.Value.Date.AddDays(1);
            pagamentosPagos = pagamentosPagos.Where(pagamento => pagamento.PagoEm < fimExclusivo);
        }

        // The payment filter becomes a subquery here, so the whole report still runs as one
        // database query.
        var consulta = _context.RespostasPedidos
            .Where(resposta => pagamentosPagos.Any(pagamento => pagamento.RespostaPedidoId == resposta.Id));

        if (empresaId.HasValue)
            consulta = consulta.Where(resposta => resposta.EmpresaId == empresaId.Value);

        // Blank or whitespace-only city and state values count as absent; others are compared by
        // equality.
        if (!string.IsNullOrWhiteSpace(cidade))
            consulta = consulta.Where(resposta => resposta.Empresa.Cidade == cidade);

        if (!string.IsNullOrWhiteSpace(uf))
            consulta = consulta.Where(resposta => resposta.Empresa.UF == uf);

        if (regiao.HasValue)
            consulta = consulta.Where(resposta => resposta.Empresa.Regiao == regiao.Value);

        var resultado = await consulta
            .OrderByDescending(resposta => resposta.CriadoEm)
            .Select(resposta => new PedidoPagoAdminDto
            {
                RespostaPedidoId = resposta.Id,
                PedidoId = resposta.PedidoId,
                ClienteId = resposta.Pedido.ClienteId,
                NomeCliente = (resposta.Pedido.Cliente.Nome + " " + resposta.Pedido.Cliente.Sobrenome).Trim(),
                EmpresaId = resposta.EmpresaId,
                NomeFantasia = resposta.Empresa.NomeFantasia,
                ValorTotal = resposta.ValorTotal
            })
            .ToListAsync();

        return Ok(resultado);
    }
}
