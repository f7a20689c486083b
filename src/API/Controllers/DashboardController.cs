/*
 * Serves read-only dashboard data over HTTP. One endpoint counts orders and a company's proposals,
 * sums the value of its chosen proposals, and packs these with the company's status into a DTO.
 * Another returns one active system tip picked at random. Both only query the injected database
 * context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.Entities;
using CalsaLor.API.DTOs;
using CalsaLor.API.Enums;

namespace CalsaLor.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class DashboardController : ControllerBase
{
    /// <summary>
    /// Context injected by the framework; neither action writes through it.
    /// </summary>
    private readonly AppDbContext _context;

    public DashboardController(AppDbContext context)
    {
        _context = context;
    }

    // GET: api/Dashboard/conveniencia/{empresaId}
    [HttpGet("conveniencia/{empresaId}")]
    public async Task<IActionResult> ObterDashboardConveniencia(int empresaId)
    {
        // 1. Total de pedidos que ela recebeu na vida
        var recebidos = await _context.Pedidos.CountAsync();

        // 2. Quantas propostas ela enviou
        var respondidos = await _context.RespostasPedidos
            .CountAsync(x => x.EmpresaId == empresaId);

        // 3. Quantas propostas ela ganhou
        var ganhos = await _context.RespostasPedidos
            .CountAsync(x => x.EmpresaId == empresaId && x.Status == RespostaPedidoStatus.Escolhida); 

        // 4. Faturamento Real (Soma do valor total das propostas com status Escolhida)
        var faturamento = await _context.RespostasPedidos
            .Where(x => x.EmpresaId == empresaId && x.Status == RespostaPedidoStatus.Escolhida)
            .SumAsync(x => x.ValorTotal) ?? 0.0m;

        // A missing company raises no error, because the status below then falls back to an empty
        // string.
        var empresa = await _context.Empresas
            .FirstOrDefaultAsync(x => x.Id == empresaId);

        // Faturamento is 0 when the company has no chosen proposal, since the nullable sum is
        // coalesced to 0.0m.
        var dashboard = new DashboardConvenienciaDto
        {
            PedidosRecebidos = recebidos,
            RespostasEnviadas = respondidos,
            PedidosGanhos = ganhos,
            Faturamento = faturamento,
            StatusConveniencia = empresa?.Status.ToString() ?? ""
        };

        return Ok(dashboard);
    }

    // GET: api/Dashboard/dica
    [HttpGet("dica")]
    public async Task<IActionResult> ObterDica()
    {
        // Ordering by a fresh Guid per row shuffles the active tips, so each call can return a
        // different one; with no active tip the result is null.
        var dica = await _context.DicasSistema
            .Where(x => x.Ativa)
            .OrderBy(x => Guid.NewGuid()) 
            .FirstOrDefaultAsync();

        return Ok(dica);
    }
}
