/*
 * Carries one response item for display, with the product name as text and a separate item total.
 */
namespace CalsaLor.API.DTOs;

public class RespostaPedidoItemDetalheDto
{
    public string Produto { get; set; } = string.Empty;
    public int Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal ValorTotalItem { get; set; }
    public string? Observacao { get; set; }
}
