/*
 * Serves one read-only GET endpoint that lists the active product categories sorted by their Ordem
 * value, with each one reduced to a DTO holding only Id, Nome and Icone.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;

namespace CalsaLor.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CategoriasProdutosController : ControllerBase
{
    private readonly AppDbContext _context;

    public CategoriasProdutosController(AppDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<IActionResult> ObterCategorias()
    {
        // Filtering, sorting and projection all run in the database query. If no category is
        // active, the response is 200 with an empty array, not 404.
        var result = await _context.CategoriasProdutos
            .Where(x => x.Ativo)
            .OrderBy(x => x.Ordem)
            .Select(x => new CategoriaProdutoDto
            {
                Id = x.Id,
                Nome = x.Nome,
                Icone = x.Icone
            })
            .ToListAsync();

        return Ok(result);
    }
}
