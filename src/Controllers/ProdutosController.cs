/*
 * Serves product data over HTTP from the AppDbContext tables for products, categories, companies
 * and company–product links. Company actions list the active catalog merged with one company's
 * stock and price, and replace that company's links in bulk. Admin actions list, create, edit,
 * soft-delete, reactivate and upload a photo for products, while two more actions feed active-only
 * listings. Each write loads tracked entities, changes them and persists everything with a single
 * SaveChangesAsync. The photo upload writes a file into the folder from StoragePaths and records
 * only its file name on the product.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Infrastructure.Storage;

namespace CalsaLor.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class ProdutosController
    : ControllerBase
    {
        /// <summary>
        /// Every action reads and writes through this context, and each write action persists its
        /// changes with one SaveChangesAsync on it.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Only UploadFoto uses this, to resolve the product photo folder.
        /// </summary>
        private readonly IWebHostEnvironment _environment;

        public ProdutosController(
            AppDbContext context,
            IWebHostEnvironment environment)
        {
            _context = context;
            _environment = environment;
        }

        [HttpGet("empresa/{empresaId}")]
        public async Task<IActionResult> ObterProdutosDaEmpresa(
            int empresaId)
        {
            // Lists every active product, not only the ones linked to the company; stock and price
            // come from subqueries on EmpresasProdutos inside the projection. For a product with
            // no link row for this company, Any yields false and FirstOrDefault yields the default
            // of ValorUnitario's type. Sorting happens on the projected Nome.
            var produtos = await _context.Produtos
                .Where(x => x.Ativo)
                .Select(p => new ProdutoEmpresaDto
                {
                    ProdutoId = p.Id,

                    Nome = p.Nome,

                    GTIN13 = p.GTIN13,

                    CategoriaProdutoId =
                        p.CategoriaProdutoId,

                    CategoriaProduto =
                        p.CategoriaProduto.Nome,

                    EmEstoque =
                        _context.EmpresasProdutos
                            .Any(ep =>
                                ep.EmpresaId == empresaId &&
                                ep.ProdutoId == p.Id &&
                                ep.EmEstoque),

                    ValorUnitario =
                        _context.EmpresasProdutos
                            .Where(ep =>
                                ep.EmpresaId == empresaId &&
                                ep.ProdutoId == p.Id)
                            .Select(ep =>
                                ep.ValorUnitario)
                            .FirstOrDefault()
                })
                .OrderBy(p => p.Nome)
                .ToListAsync();

            // An unknown empresaId is not rejected here: the product list is still returned and
            // the flag falls back to false through ?. and ??.
            var empresa =
                await _context.Empresas
                    .FirstOrDefaultAsync(x =>
                        x.Id == empresaId);

            return Ok(new ProdutosEmpresaTelaDto
            {
                ReceberSomentePedidosComProdutosEmEstoque =
                    empresa?.ReceberSomentePedidosComProdutosEmEstoque
                    ?? false,

                Produtos = produtos
            });
        }

        [HttpPost("empresa")]
        public async Task<IActionResult> SalvarProdutosDaEmpresa(
            SalvarProdutosEmpresaDto dto)
        {
            var empresa =
                await _context.Empresas
                    .FirstOrDefaultAsync(x =>
                        x.Id == dto.EmpresaId);

            // Returns 404 before anything is changed, so a bad EmpresaId leaves the company's
            // links untouched.
            if (empresa == null)
            {
                return NotFound(
                    "Empresa não encontrada.");
            }

            // Set on the tracked entity, so it is written by the same SaveChangesAsync that
            // rewrites the links.
            empresa.ReceberSomentePedidosComProdutosEmEstoque =
                dto.ReceberSomentePedidosComProdutosEmEstoque;

            // Saving is a full replace: every existing link for the company is removed and rebuilt
            // from dto.Produtos. A product missing from the payload loses its link, and an empty
            // list clears them all.
            var existentes =
                await _context.EmpresasProdutos
                    .Where(x =>
                        x.EmpresaId == dto.EmpresaId)
                    .ToListAsync();

            _context.EmpresasProdutos.RemoveRange(
                existentes);

            foreach (var produto in dto.Produtos)
            {
                // Each entry adds one row. DataAtualizacao takes DateTime.Now, the server's local
                // time.
                _context.EmpresasProdutos.Add(
                    new EmpresaProduto
                    {
                        EmpresaId = dto.EmpresaId,
                        ProdutoId = produto.ProdutoId,
                        EmEstoque =
                            produto.EmEstoque,
                        ValorUnitario =
                            produto.ValorUnitario,
                        DataAtualizacao =
                            DateTime.Now
                    });
            }

            // Removals, inserts and the flag change are all sent in this one call.
            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem =
                    "Produtos atualizados com sucesso."
            });
        }

        [HttpGet("admin")]
        public async Task<IActionResult>
            ObterProdutosAdmin()
        {
            // Unlike the other listings, this has no Ativo filter, so inactive products appear
            // too, sorted by name.
            var produtos =
                await _context.Produtos
                    .Select(p =>
                        new ProdutoAdminDto
                        {
                            Id = p.Id,
                            Nome =
                                p.Nome,
                            GTIN13 =
                                p.GTIN13,
                            CategoriaProdutoId =
                                p.CategoriaProdutoId,
                            CategoriaProduto =
                                p.CategoriaProduto
                                    .Nome,
                            Ativo =
                                p.Ativo,
                            Foto =
                                p.Foto
                        })
                    .OrderBy(p => p.Nome)
                    .ToListAsync();

            return Ok(produtos);
        }

        [HttpPost("admin")]
        public async Task<IActionResult>
            CriarProduto(
                ProdutoAdminCadastroDto dto)
        {
            var categoria =
                await _context
                    .CategoriasProdutos
                    .FirstOrDefaultAsync(x =>
                        x.Id ==
                        dto.CategoriaProdutoId);

            // The category comes from the body, so a missing one gives 400 rather than 404.
            if (categoria == null)
            {
                return BadRequest(
                    "Categoria não encontrada.");
            }

            var produto =
                new Produto
                {
                    Nome = dto.Nome,
                    GTIN13 = dto.GTIN13,
                    CategoriaProdutoId =
                        dto.CategoriaProdutoId,
                    Ativo = dto.Ativo,
                    Foto = dto.Foto
                };

            _context.Produtos.Add(produto);

            // EF Core fills produto.Id with the database-generated key after saving, which is why
            // the response can return it.
            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem =
                    "Produto cadastrado com sucesso!",

                id = produto.Id
            });
        }

        [HttpPut("admin/{id}")]
        public async Task<IActionResult>
            AtualizarProduto(
                int id,
                ProdutoAdminCadastroDto dto)
        {
            var produto =
                await _context.Produtos
                    .FirstOrDefaultAsync(x =>
                        x.Id == id);

            // The product is checked before the category, so an unknown id gives 404 even when the
            // category is also invalid.
            if (produto == null)
            {
                return NotFound(
                    "Produto não encontrado.");
            }

            var categoria =
                await _context
                    .CategoriasProdutos
                    .FirstOrDefaultAsync(x =>
                        x.Id ==
                        dto.CategoriaProdutoId);

            if (categoria == null)
            {
                return BadRequest(
                    "Categoria não encontrada.");
            }

            // All five fields are overwritten from the DTO. Whatever dto.Foto holds replaces the
            // stored file name, even when no new photo was uploaded.
            produto.Nome = dto.Nome;

            produto.GTIN13 = dto.GTIN13;

            produto.CategoriaProdutoId =
                dto.CategoriaProdutoId;

            produto.Ativo = dto.Ativo;

            produto.Foto = dto.Foto;

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem =
                    "Produto atualizado com sucesso!"
            });
        }

        [HttpDelete("admin/{id}")]
        public async Task<IActionResult>
            InativarProduto(
                int id)
        {
            var produto =
                await _context.Produtos
                    .FirstOrDefaultAsync(x =>
                        x.Id == id);

            if (produto == null)
            {
                return NotFound(
                    "Produto não encontrado.");
            }

            // Soft delete: the row and its company links stay. The product then drops out of
            // ObterProdutos, the company listing and the category listing, but still shows in the
            // admin list.
            produto.Ativo = false;

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem =
                    "Produto inativado com sucesso!"
            });
        }

        [HttpPut("admin/{id}/reativar")]
        public async Task<IActionResult>
            ReativarProduto(
                int id)
        {
            var produto =
                await _context.Produtos
                    .FirstOrDefaultAsync(x =>
                        x.Id == id);

            if (produto == null)
            {
                return NotFound(
                    "Produto não encontrado.");
            }

            // Reactivating a product that is already active just saves with no change and still
            // returns success.
            produto.Ativo = true;

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem =
                    "Produto reativado com sucesso!"
            });
        }

        [HttpPost("admin/{id}/foto")]
        public async Task<IActionResult>
            UploadFoto(
                int id,
                IFormFile arquivo)
        {
            var produto =
                await _context.Produtos
                    .FirstOrDefaultAsync(x =>
                        x.Id == id);

            if (produto == null)
            {
                return NotFound(
                    "Produto não encontrado.");
            }

            // This runs after the product lookup, so an unknown id gives 404 even when the file is
            // also empty.
            if (arquivo == null ||
                arquivo.Length == 0)
            {
                return BadRequest(
                    "Arquivo inválido.");
            }

            var basePath =
                StoragePaths.Produtos(
                    _environment);

            // Creates the photo folder on the first upload.
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(
                    basePath);
            }

            // The name depends only on the id and always ends in .jpg, whatever the uploaded
            // format. For example, product 42 becomes "42.jpg".
            var nomeArquivo =
                $"{id}.jpg";

            var caminhoCompleto =
                Path.Combine(
                    basePath,
                    nomeArquivo);

            // FileMode.Create truncates an existing file, so a new upload overwrites the product's
            // previous photo. The using declaration keeps the stream open until the method
            // returns, after the database save.
            using var stream =
                new FileStream(
                    caminhoCompleto,
                    FileMode.Create);

            await arquivo.CopyToAsync(
                stream);

            // Only the bare file name is stored, not the folder, so readers must combine it with
            // the storage path themselves.
            produto.Foto =
                nomeArquivo;

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem =
                    "Foto enviada com sucesso."
            });
        }

        [HttpGet]
        public async Task<IActionResult>
            ObterProdutos()
        {
            // Active products only, sorted by category name and then by product name, with Foto
            // holding just the stored file name.
            var produtos =
                await _context.Produtos
                    .Where(x => x.Ativo)
                    .Select(x =>
                        new ProdutoAppDto
                        {
                            Id = x.Id,
                            Nome = x.Nome,
                            Categoria =
                                x.CategoriaProduto.Nome,
                            Foto =
                                x.Foto
                        })
                    .OrderBy(x => x.Categoria)
                    .ThenBy(x => x.Nome)
                    .ToListAsync();

            return Ok(produtos);
        }
        [HttpGet("categoria/{categoriaId}")]
        public async Task<ActionResult<List<ProdutoDto>>>
            ObterPorCategoria(
                int categoriaId)
        {
            // The sort by Ordem comes before the projection because ProdutoDto has no Ordem to
            // sort on afterwards. An unknown or empty category returns an empty list, not 404.
            var produtos =
                await _context.Produtos
                    .Where(x =>
                        x.Ativo &&
                        x.CategoriaProdutoId ==
                        categoriaId)

                    .OrderBy(x => x.Ordem)

                    .Select(x =>
                        new ProdutoDto
                        {
                            Id = x.Id,
                            Nome = x.Nome,

                            CategoriaProdutoId =
                                x.CategoriaProdutoId
                        })

                    .ToListAsync();

            return Ok(produtos);
        }
    }
}
