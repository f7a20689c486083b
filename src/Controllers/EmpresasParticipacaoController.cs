/*
 * Serves HTTP endpoints to list, create, update and delete EmpresaParticipacao rows, each linking
 * a company through IdDaEmpresa to CodigoDoBanco, Split, TipoParticipacao, a fixed value and a
 * percentage. ObterEmpresas lists companies sorted by NomeFantasia, giving the Id values a client
 * can send as IdDaEmpresa. Create and update validate before writing: the percentage may not
 * exceed 100 and the referenced company must exist. All actions share the injected AppDbContext
 * and persist through SaveChangesAsync.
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
    public class EmpresasParticipacaoController : ControllerBase
    {
        private readonly AppDbContext _context;

        public EmpresasParticipacaoController(AppDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<List<EmpresaParticipacaoDto>>> ObterTodas()
        {
            // Rows are ordered by Id, and each field is copied one for one into the DTO inside the
            // query.
            var participacoes = await _context.EmpresasParticipacao
                .OrderBy(x => x.Id)
                .Select(x => new EmpresaParticipacaoDto
                {
                    Id = x.Id,
                    IdDaEmpresa = x.IdDaEmpresa,
                    CodigoDoBanco = x.CodigoDoBanco,
                    Split = x.Split,
                    TipoParticipacao = x.TipoParticipacao,
                    ValorFixo = x.ValorFixo,
                    ValorPercentual = x.ValorPercentual
                })
                .ToListAsync();

            return Ok(participacoes);
        }

        [HttpGet("empresas")]
        public async Task<ActionResult<List<EmpresaParticipacaoEmpresaDto>>> ObterEmpresas()
        {
            // Reads the Empresas table, not participations, returning only Id, NomeFantasia and
            // RazaoSocial.
            var empresas = await _context.Empresas
                .OrderBy(x => x.NomeFantasia)
                .Select(x => new EmpresaParticipacaoEmpresaDto
                {
                    Id = x.Id,
                    NomeFantasia = x.NomeFantasia,
                    RazaoSocial = x.RazaoSocial
                })
                .ToListAsync();

            return Ok(empresas);
        }

        [HttpPost]
        public async Task<ActionResult<EmpresaParticipacaoDto>> Criar(EmpresaParticipacaoDto dto)
        {
            // This check runs before any database access: 101 is rejected, while 100 is accepted.
            if (dto.ValorPercentual > 100)
                return BadRequest("O percentual não pode ser maior que 100.");

            // AnyAsync runs an existence query without loading the company row.
            var empresaExiste = await _context.Empresas.AnyAsync(x => x.Id == dto.IdDaEmpresa);
            if (!empresaExiste)
                return BadRequest("Empresa não encontrada.");

            // dto.Id is not copied; the key is read back from the entity after SaveChangesAsync.
            var participacao = new EmpresaParticipacao
            {
                IdDaEmpresa = dto.IdDaEmpresa,
                CodigoDoBanco = dto.CodigoDoBanco,
                Split = dto.Split,
                TipoParticipacao = dto.TipoParticipacao,
                ValorFixo = dto.ValorFixo,
                ValorPercentual = dto.ValorPercentual
            };

            _context.EmpresasParticipacao.Add(participacao);
            await _context.SaveChangesAsync();

            // Writes the saved key into the request DTO, which is then returned as the body of the
            // 201 response.
            dto.Id = participacao.Id;

            return CreatedAtAction(nameof(ObterTodas), new { id = participacao.Id }, dto);
        }

        [HttpPut("{id:int}")]
        public async Task<IActionResult> Atualizar(int id, EmpresaParticipacaoDto dto)
        {
            // Checks run in this order: percentage, then record, then company. So a bad percentage
            // returns 400 even for an unknown id, and an unknown id with a valid percentage
            // returns 404 before the company is checked.
            if (dto.ValorPercentual > 100)
                return BadRequest("O percentual não pode ser maior que 100.");

            // FindAsync looks up by primary key and returns a tracked entity, so the assignments
            // below are written on SaveChangesAsync.
            var participacao = await _context.EmpresasParticipacao.FindAsync(id);
            if (participacao == null)
                return NotFound();

            var empresaExiste = await _context.Empresas.AnyAsync(x => x.Id == dto.IdDaEmpresa);
            if (!empresaExiste)
                return BadRequest("Empresa não encontrada.");

            // All six fields are replaced, including IdDaEmpresa, so a participation can move to
            // another existing company; the body's Id is ignored in favour of the route id.
            participacao.IdDaEmpresa = dto.IdDaEmpresa;
            participacao.CodigoDoBanco = dto.CodigoDoBanco;
            participacao.Split = dto.Split;
            participacao.TipoParticipacao = dto.TipoParticipacao;
            participacao.ValorFixo = dto.ValorFixo;
            participacao.ValorPercentual = dto.ValorPercentual;

            await _context.SaveChangesAsync();

            return NoContent();
        }

        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Excluir(int id)
        {
            // An unknown id returns 404; otherwise the row is removed and the change is saved
            // before returning 204.
            var participacao = await _context.EmpresasParticipacao.FindAsync(id);
            if (participacao == null)
                return NotFound();

            _context.EmpresasParticipacao.Remove(participacao);
            await _context.SaveChangesAsync();

            return NoContent();
        }
    }
}
