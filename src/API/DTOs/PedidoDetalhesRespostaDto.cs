namespace CalsaLor.API.DTOs;

/// <summary>
/// Carries a response in an order's detail: nullable total, delivery fee, pickup flag, creation
/// time and its items.
/// </summary>
public class PedidoDetalhesRespostaDto
{
    public int RespostaPedidoId { get; set; }
    public decimal? ValorTotal { get; set; }
    public decimal TaxaEntrega { get; set; }
    public bool AceitaRetirada { get; set; }
    public DateTime CriadoEm { get; set; }
    public List<PedidoDetalhesItemDto> Itens { get; set; } = new();
}
