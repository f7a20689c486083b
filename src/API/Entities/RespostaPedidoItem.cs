/*
 * Stores one priced product line of a response, keeping the unit price given in that response.
 */
namespace CalsaLor.API.Entities;

public class RespostaPedidoItem
{
    public int Id { get; set; }
    public int RespostaPedidoId { get; set; }
    public int ProdutoId { get; set; }
    public Produto Produto { get; set; } = null!;
    public int Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public string? Observacao { get; set; }
}
