using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CalsaLor.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CategoriasProdutosController : ControllerBase
{
    private readonly CalsaLor.API.Data.AppDbContext _context;

    public CategoriasProdutosController(CalsaLor.API.Data.AppDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<IActionResult> ObterCategorias()
    {
        var result = await _context.CategoriasProdutos
            .Where(x => x.Ativo)
            .OrderBy(x => x.Ordem)
            .Select(x => new CalsaLor.API.DTOs.CategoriaProdutoDto
            {
                Id = x.Id,
                Nome = x.Nome,
                Icone = x.Icone
            })
            .ToListAsync();

        return Ok(result);
    }
}
