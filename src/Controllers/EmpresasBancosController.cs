/*
 * Exposes create, read, update and delete endpoints for the bank accounts linked to an Empresa,
 * with each account addressed by its Codigo together with the company code. Create and update
 * accept only the BancoTipo members PagBank and ASAAS and trim the text fields. When the incoming
 * account is active, they first deactivate that company's other active accounts, all inside one
 * serializable transaction. Reads return every account of a company sorted by Codigo.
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
public class EmpresasBancosController : ControllerBase
{
    private readonly AppDbContext _context;

    public EmpresasBancosController(AppDbContext context)
    {
        _context = context;
    }

    [HttpGet("empresa/{codigoDaEmpresa:int}")]
    public async Task<ActionResult<List<EmpresaBancoDto>>> ObterPorEmpresa(int codigoDaEmpresa)
    {
        var result = await _context.EmpresasBancos
            .Where(x => x.CodigoDaEmpresa == codigoDaEmpresa)
            .OrderBy(x => x.Codigo)
            .Select(x => new EmpresaBancoDto
            {
                Codigo = x.Codigo,
                CodigoDaEmpresa = x.CodigoDaEmpresa,
                CodigoDoBanco = x.CodigoDoBanco,
                Ativo = x.Ativo,
                Agencia = x.Agencia,
                Conta = x.Conta,
                DV = x.DV,
                AccountID = x.AccountID
            })
            .ToListAsync();

        return Ok(result);
    }

    [HttpPost]
    public async Task<ActionResult<EmpresaBancoDto>> Criar(EmpresaBancoDto dto)
    {
        // Rejection needs both comparisons to fail, so any other bank code gets 400 before the
        // database is queried.
        if (dto.CodigoDoBanco != (int)BancoTipo.PagBank &&
            dto.CodigoDoBanco != (int)BancoTipo.ASAAS)
        {
            return BadRequest("Banco inválido. As opções disponíveis são PagBank (290) e ASAAS (461).");
        }

        // An unknown company id gives 400 with a message rather than 404.
        var empresaExiste = await _context.Empresas.AnyAsync(x => x.Id == dto.CodigoDaEmpresa);

        if (!empresaExiste)
        {
            return BadRequest("Empresa não encontrada.");
        }

        // Agencia, Conta and DV are trimmed without a null check, while AccountID is optional and
        // stays null when absent.
        var banco = new EmpresaBanco
        {
            CodigoDaEmpresa = dto.CodigoDaEmpresa,
            CodigoDoBanco = dto.CodigoDoBanco,
            Ativo = dto.Ativo,
            Agencia = dto.Agencia.Trim(),
            Conta = dto.Conta.Trim(),
            DV = dto.DV.Trim(),
            AccountID = dto.AccountID?.Trim()
        };

        // With await using, disposing the transaction without a commit rolls back the
        // deactivations if SaveChangesAsync throws.
        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        if (banco.Ativo)
        {
            // The loaded rows are tracked, so setting Ativo false marks them modified. A single
            // SaveChangesAsync then writes the deactivations and the insert together. For example,
            // if account 1 is active and account 2 is inactive, posting an active account sets 1
            // inactive and inserts the new one as active.
            var bancosDaEmpresa = await _context.EmpresasBancos
                .Where(x => x.CodigoDaEmpresa == banco.CodigoDaEmpresa && x.Ativo)
                .ToListAsync();

            bancosDaEmpresa.ForEach(x => x.Ativo = false);
        }

        _context.EmpresasBancos.Add(banco);
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();

        // Codigo is generated on save and copied back so the 201 body carries the new key. The
        // Location header points to the company's list.
        dto.Codigo = banco.Codigo;
        dto.Ativo = banco.Ativo;

        return CreatedAtAction(nameof(ObterPorEmpresa), new { codigoDaEmpresa = banco.CodigoDaEmpresa }, dto);
    }

    [HttpPut("{codigo:int}/empresa/{codigoDaEmpresa:int}")]
    public async Task<IActionResult> Atualizar(int codigo, int codigoDaEmpresa, EmpresaBancoDto dto)
    {
        if (dto.CodigoDoBanco != (int)BancoTipo.PagBank &&
            dto.CodigoDoBanco != (int)BancoTipo.ASAAS)
        {
            return BadRequest("Banco inválido. As opções disponíveis são PagBank (290) e ASAAS (461).");
        }

        // Both codes must match, so an account belonging to another company gives 404 even when
        // its Codigo exists.
        var banco = await _context.EmpresasBancos
            .FirstOrDefaultAsync(x => x.Codigo == codigo && x.CodigoDaEmpresa == codigoDaEmpresa);

        if (banco is null)
        {
            return NotFound();
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        if (dto.Ativo)
        {
            // The current row is excluded here. If the dto has Ativo false, only this row is
            // deactivated and the others are left as they are.
            var outrosBancosAtivos = await _context.EmpresasBancos
                .Where(x => x.CodigoDaEmpresa == codigoDaEmpresa && x.Codigo != codigo && x.Ativo)
                .ToListAsync();

            outrosBancosAtivos.ForEach(x => x.Ativo = false);
        }

        // The route values decide which row is updated, and dto.Codigo and dto.CodigoDaEmpresa are
        // not copied, so an account cannot move to another company.
        banco.CodigoDoBanco = dto.CodigoDoBanco;
        banco.Ativo = dto.Ativo;
        banco.Agencia = dto.Agencia.Trim();
        banco.Conta = dto.Conta.Trim();
        banco.DV = dto.DV.Trim();
        banco.AccountID = dto.AccountID?.Trim();

        await _context.SaveChangesAsync();
        await transaction.CommitAsync();

        return NoContent();
    }

    [HttpDelete("{codigo:int}/empresa/{codigoDaEmpresa:int}")]
    public async Task<IActionResult> Excluir(int codigo, int codigoDaEmpresa)
    {
        var banco = await _context.EmpresasBancos
            .FirstOrDefaultAsync(x => x.Codigo == codigo && x.CodigoDaEmpresa == codigoDaEmpresa);

        if (banco is null)
        {
            return NotFound();
        }

        // Deleting the active account does not make any other account active.
        _context.EmpresasBancos.Remove(banco);
        await _context.SaveChangesAsync();

        return NoContent();
    }
}
