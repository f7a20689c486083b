/*
 * Carries one product's stock flag and unit price to save for a company.
 */
namespace CalsaLor.API.DTOs;

public class SalvarProdutoEmpresaItemDto
{
    public int ProdutoId { get; set; }
    public bool EmEstoque { get; set; }
    public decimal ValorUnitario { get; set; }
}
