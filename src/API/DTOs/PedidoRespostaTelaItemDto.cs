namespace CalsaLor.API.DTOs;

/// <summary>
/// Carries one order item for a response, with product id and name, quantity, note and a unit
/// price.
/// </summary>
public class PedidoRespostaTelaItemDto
{
    public int ProdutoId { get; set; }
    public string Produto { get; set; } = string.Empty;
    public int Quantidade { get; set; }
    public string? Observacao { get; set; }
    public decimal ValorUnitario { get; set; }
}
