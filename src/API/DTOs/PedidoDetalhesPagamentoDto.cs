namespace CalsaLor.API.DTOs;

/// <summary>
/// Carries the payment part of an order's detail, with method and status as text and a nullable
/// paid time.
/// </summary>
public class PedidoDetalhesPagamentoDto
{
    public int Id { get; set; }
    public string FormaPagamento { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CriadoEm { get; set; }
    public DateTime? PagoEm { get; set; }
}
