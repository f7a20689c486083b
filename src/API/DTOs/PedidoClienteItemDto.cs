/*
 * Carries one order item as a product name, quantity and optional note.
 */
namespace CalsaLor.API.DTOs;

public class PedidoClienteItemDto
{
    public string Produto { get; set; } = string.Empty;
    public int Quantidade { get; set; }
    public string? Observacao { get; set; }
}
