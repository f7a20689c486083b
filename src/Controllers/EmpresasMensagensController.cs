/*
 * Exposes HTTP endpoints to list, read, create, update and delete rows of the EmpresasMensagens
 * table. Each EmpresaMensagem entity is mapped to and from EmpresaMensagemDto, which carries
 * Codigo, Tipo and Mensagem. Every action uses the AppDbContext injected through the constructor.
 * Reads project straight into the DTO inside the query, while writes load or create the tracked
 * entity, change it and then call SaveChangesAsync. An unknown Codigo yields 404, and updates and
 * deletes return 204 with no body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;

namespace CalsaLor.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class EmpresasMensagensController : ControllerBase
    {
        private readonly AppDbContext _context;

        public EmpresasMensagensController(AppDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<List<EmpresaMensagemDto>>> ObterTodas()
        {
            // Ordering by Codigo gives a stable list order; an empty table yields an empty list
            // with 200, not 404.
            var mensagens = await _context.EmpresasMensagens
                .OrderBy(x => x.Codigo)
                .Select(x => new EmpresaMensagemDto
                {
                    Codigo = x.Codigo,
                    Tipo = x.Tipo,
                    Mensagem = x.Mensagem
                })
                .ToListAsync();

            return Ok(mensagens);
        }

        [HttpGet("{codigo:int}")]
        public async Task<ActionResult<EmpresaMensagemDto>> ObterPorCodigo(int codigo)
        {
            // The projection runs inside the query, so only these three columns are read into a
            // DTO rather than a tracked entity.
            var mensagem = await _context.EmpresasMensagens
                .Where(x => x.Codigo == codigo)
                .Select(x => new EmpresaMensagemDto
                {
                    Codigo = x.Codigo,
                    Tipo = x.Tipo,
                    Mensagem = x.Mensagem
                })
                .FirstOrDefaultAsync();

            if (mensagem == null)
                return NotFound();

            return Ok(mensagem);
        }

        [HttpPost]
        public async Task<ActionResult<EmpresaMensagemDto>> Criar(EmpresaMensagemDto dto)
        {
            // Codigo from the body is ignored; Tipo and Mensagem are trimmed before storing and
            // must be non-null, since Trim is called on them.
            var mensagem = new EmpresaMensagem
            {
                Tipo = dto.Tipo.Trim(),
                Mensagem = dto.Mensagem.Trim()
            };

            _context.EmpresasMensagens.Add(mensagem);
            await _context.SaveChangesAsync();

            // Built after SaveChangesAsync so Codigo holds the value set on save, the same value
            // used for the Location route to ObterPorCodigo.
            var resultado = new EmpresaMensagemDto
            {
                Codigo = mensagem.Codigo,
                Tipo = mensagem.Tipo,
                Mensagem = mensagem.Mensagem
            };

            return CreatedAtAction(nameof(ObterPorCodigo), new { codigo = mensagem.Codigo }, resultado);
        }

        [HttpPut("{codigo:int}")]
        public async Task<IActionResult> Atualizar(int codigo, EmpresaMensagemDto dto)
        {
            var mensagem = await _context.EmpresasMensagens
                .FirstOrDefaultAsync(x => x.Codigo == codigo);

            if (mensagem == null)
                return NotFound();

            // Both fields are overwritten with trimmed values; the route codigo picks the row, and
            // any Codigo in the body is not used.
            mensagem.Tipo = dto.Tipo.Trim();
            mensagem.Mensagem = dto.Mensagem.Trim();

            await _context.SaveChangesAsync();

            return NoContent();
        }

        [HttpDelete("{codigo:int}")]
        public async Task<IActionResult> Excluir(int codigo)
        {
            var mensagem = await _context.EmpresasMensagens
                .FirstOrDefaultAsync(x => x.Codigo == codigo);

            if (mensagem == null)
                return NotFound();

            _context.EmpresasMensagens.Remove(mensagem);
            await _context.SaveChangesAsync();

            return NoContent();
        }
    }
}
