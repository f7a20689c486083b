/*
 * Carries a company's in-stock-only setting and its product list so both can be saved together.
 */
namespace CalsaLor.API.DTOs;

public class SalvarProdutosEmpresaDto
{
    public int EmpresaId { get; set; }
    public bool ReceberSomentePedidosComProdutosEmEstoque { get; set; }
    public List<SalvarProdutoEmpresaItemDto> Produtos { get; set; } = new();
}
