/*
 * Provides list, create, update and delete endpoints for WhatsApp contacts kept per company, each
 * working directly on the database context and saving immediately.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;

namespace CalsaLor.Controllers;

[ApiController]
[Route("api/[controller]")]
public class WhatsController : ControllerBase
{
    private readonly AppDbContext _context;
    public WhatsController(AppDbContext context) => _context = context;

    [HttpGet("empresa/{empresaId}")]
    public async Task<IActionResult> ObterPorEmpresa(int empresaId)
    {
        // An unknown company or one with no contacts yields an empty list rather than 404; entries
        // are ordered by name.
        var lista = await _context.Whats.Where(x => x.EmpresaId == empresaId).OrderBy(x => x.Nome)
            .Select(x => new WhatsDto { Id = x.Id, EmpresaId = x.EmpresaId, Nome = x.Nome, WhatsApp = x.WhatsApp }).ToListAsync();
        return Ok(lista);
    }

    [HttpPost]
    public async Task<IActionResult> Criar(CriarWhatsDto dto)
    {
        var item = new Whats { EmpresaId = dto.EmpresaId, Nome = dto.Nome, WhatsApp = dto.WhatsApp };
        _context.Whats.Add(item);
        await _context.SaveChangesAsync();
        // Success returns only a message, not the new contact's id.
        return Ok(new { mensagem = "WhatsApp cadastrado com sucesso." });
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Atualizar(int id, CriarWhatsDto dto)
    {
        var item = await _context.Whats.FirstOrDefaultAsync(x => x.Id == id);
        if (item == null) return NotFound();
        // Only name and number change; the company id in the body is ignored, so a contact stays
        // with its company.
        item.Nome = dto.Nome; item.WhatsApp = dto.WhatsApp;
        await _context.SaveChangesAsync();
        return Ok(new { mensagem = "WhatsApp atualizado com sucesso." });
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Excluir(int id)
    {
        var item = await _context.Whats.FirstOrDefaultAsync(x => x.Id == id);
        // Unknown ids return 404 before anything is removed.
        if (item == null) return NotFound();
        _context.Whats.Remove(item);
        await _context.SaveChangesAsync();
        return Ok(new { mensagem = "WhatsApp removido com sucesso." });
    }
}
