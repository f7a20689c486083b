namespace CalsaLor.API.DTOs;

/// <summary>
/// Carries one item of a response with product id, name, optional photo, quantity, unit price and a
/// separate line total.
/// </summary>
public class PedidoDetalhesItemDto
{
    public int ProdutoId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? Foto { get; set; }
    public int Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal ValorTotal { get; set; }
    public string? Observacao { get; set; }
}
