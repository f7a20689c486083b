/*
 * Stores one requested product line of an order with quantity and optional note.
 */
namespace CalsaLor.API.Entities;

public class PedidoItem
{
    public int Id { get; set; }
    public int PedidoId { get; set; }
    public int ProdutoId { get; set; }
    public Produto Produto { get; set; } = null!;
    public int Quantidade { get; set; }
    public string? Observacao { get; set; }
}
