/*
 * Links a company to a catalog product with its stock flag, unit price and last update time.
 */
namespace CalsaLor.API.Entities;

public class EmpresaProduto
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public int ProdutoId { get; set; }
    public bool EmEstoque { get; set; }
    public decimal ValorUnitario { get; set; }
    public DateTime DataAtualizacao { get; set; }
}
