/*
 * Carries a company's in-stock-only setting together with its product list.
 */
namespace CalsaLor.API.DTOs;

public class ProdutosEmpresaTelaDto
{
    public bool ReceberSomentePedidosComProdutosEmEstoque { get; set; }
    public List<ProdutoEmpresaDto> Produtos { get; set; } = new();
}
