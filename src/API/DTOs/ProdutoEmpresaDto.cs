/*
 * Carries one product as a company offers it: catalog fields joined with that company's stock flag
 * and unit price.
 */
namespace CalsaLor.API.DTOs;

public class ProdutoEmpresaDto
{
    public int ProdutoId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? GTIN13 { get; set; }
    public int CategoriaProdutoId { get; set; }
    public string CategoriaProduto { get; set; } = string.Empty;
    public bool EmEstoque { get; set; }
    public decimal ValorUnitario { get; set; }
}
