/*
 * Integration tests for the product catalogue. They cover admin create, update, deactivate,
 * reactivate and photo upload; the app-facing lists, which show only active categories and
 * products; and each store's saved prices and stock. Products and categories are created through
 * Cenario, and the admin list is read back to check each change.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalsaLor.API.Tests;

[Collection("api")]
public class ProdutosTests(ApiFactory api)
{
    private readonly Cenario _cenario = new(api);

    /// <summary>
    /// Finds a product in the admin list, which includes inactive products, by id; Single fails the
    /// test if the id is missing or repeated.
    /// </summary>
    private async Task<JsonElement> ProdutoAdminAsync(int id) =>
        (await _cenario.GetJsonAsync("api/Produtos/admin")).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);

    [Fact]
    public async Task Catalogo_do_admin_exige_categoria_inativa_reativa_e_guarda_a_foto()
    {
        var categoria = await _cenario.CriarCategoriaAsync();
        // A product that points to an unknown category is rejected with 400, on create and on
        // update alike.
        var semCategoria = await _cenario.Http.PostAsJsonAsync("api/Produtos/admin", new { nome = "Vinho", categoriaProdutoId = 999999, ativo = true });
        Assert.Equal(HttpStatusCode.BadRequest, semCategoria.StatusCode);

        var id = await _cenario.CriarProdutoAsync(categoria.Id, "Vinho Tinto");
        Assert.Equal(categoria.Nome, (await ProdutoAdminAsync(id)).GetProperty("categoriaProduto").GetString());

        await _cenario.PutJsonAsync($"api/Produtos/admin/{id}", new { nome = "Vinho Seco", gtin13 = "7891234567895", categoriaProdutoId = categoria.Id, ativo = true });
        Assert.Equal(HttpStatusCode.BadRequest, (await _cenario.Http.PutAsJsonAsync($"api/Produtos/admin/{id}", new { nome = "X", categoriaProdutoId = 999999, ativo = true })).StatusCode);
        // The failed update above must not have overwritten the GTIN saved by the update before
        // it.
        Assert.Equal("7891234567895", (await ProdutoAdminAsync(id)).GetProperty("gtiN13").GetString());

        // Delete only deactivates the product: it is still in the admin list, with ativo false,
        // and can be reactivated.
        await (await _cenario.Http.DeleteAsync($"api/Produtos/admin/{id}")).JsonAsync();
        Assert.False((await ProdutoAdminAsync(id)).GetProperty("ativo").GetBoolean());
        await _cenario.PutJsonAsync($"api/Produtos/admin/{id}/reativar");
        Assert.True((await ProdutoAdminAsync(id)).GetProperty("ativo").GetBoolean());

        // Arbitrary bytes that must come back unchanged, both from the stored file and from the
        // static route.
        var foto = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        using var formulario = new MultipartFormDataContent { { new ByteArrayContent(foto), "arquivo", "foto.jpg" } };
        await (await _cenario.Http.PostAsync($"api/Produtos/admin/{id}/foto", formulario)).JsonAsync();
        // The stored photo name is built from the product id, not from the uploaded file name, and
        // the file is served under produtos/.
        Assert.Equal($"{id}.jpg", (await ProdutoAdminAsync(id)).GetProperty("foto").GetString());
        Assert.Equal(foto, await _cenario.Http.GetByteArrayAsync($"produtos/{id}.jpg"));
    }

    [Fact]
    public async Task App_ve_so_produtos_e_categorias_ativos_em_ordem()
    {
        // The categories are created in reverse order of their ordem values, so the list must
        // follow ordem rather than creation order; the inactive one must be left out.
        var segunda = await _cenario.CriarCategoriaAsync(ordem: 901);
        var primeira = await _cenario.CriarCategoriaAsync(ordem: 900);
        var inativa = await _cenario.CriarCategoriaAsync(ordem: 899, ativo: false);

        var categorias = (await _cenario.GetJsonAsync("api/CategoriasProdutos")).EnumerateArray().Select(x => x.GetProperty("id").GetInt32()).ToList();
        Assert.DoesNotContain(inativa.Id, categorias);
        Assert.True(categorias.IndexOf(primeira.Id) < categorias.IndexOf(segunda.Id));

        var cerveja = await _cenario.CriarProdutoAsync(primeira.Id, "Cerveja");
        var refri = await _cenario.CriarProdutoAsync(primeira.Id, "Refrigerante");
        var inativo = await _cenario.CriarProdutoAsync(primeira.Id, "Suco");
        await _cenario.Http.DeleteAsync($"api/Produtos/admin/{inativo}");

        var daCategoria = await _cenario.GetJsonAsync($"api/Produtos/categoria/{primeira.Id}");
        // The ids are sorted before the comparison, so only membership is checked here; the
        // deactivated product must be left out.
        Assert.Equal(new[] { cerveja, refri }, daCategoria.EnumerateArray().Select(x => x.GetProperty("id").GetInt32()).Order());

        // The public list is filtered by the category's name and not sorted, so its names must
        // already come back in the order shown.
        var produtos = (await _cenario.GetJsonAsync("api/Produtos")).EnumerateArray()
            .Where(x => x.GetProperty("categoria").GetString() == primeira.Nome)
            .Select(x => x.GetProperty("nome").GetString());
        Assert.Equal(new[] { "Cerveja", "Refrigerante" }, produtos);
    }

    [Fact]
    public async Task Loja_guarda_precos_e_estoque_dos_produtos()
    {
        var empresa = await _cenario.CriarEmpresaAsync();
        var produtoId = await _cenario.CriarProdutoAsync();

        // The JSON reply is read only to make sure the save finished before the screen is loaded.
        await (await _cenario.Http.PostAsJsonAsync("api/Produtos/empresa", new
        {
            empresaId = empresa.Id,
            receberSomentePedidosComProdutosEmEstoque = true,
            produtos = new[] { new { produtoId, emEstoque = true, valorUnitario = 6.5m } }
        })).JsonAsync();

        var tela = await _cenario.GetJsonAsync($"api/Produtos/empresa/{empresa.Id}");
        Assert.True(tela.GetProperty("receberSomentePedidosComProdutosEmEstoque").GetBoolean());
        var produto = tela.GetProperty("produtos").EnumerateArray().Single(x => x.GetProperty("produtoId").GetInt32() == produtoId);
        Assert.Equal((true, 6.5m), (produto.GetProperty("emEstoque").GetBoolean(), produto.GetProperty("valorUnitario").GetDecimal()));

        // Saving for a store id that does not exist returns 404.
        var desconhecida = await _cenario.Http.PostAsJsonAsync("api/Produtos/empresa", new { empresaId = 999999, produtos = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.NotFound, desconhecida.StatusCode);
    }
}
