/*
 * Carries tracking data for an order; TipoVeiculo is text here rather than the enum, and only
 * EntregueEm is nullable.
 */
namespace CalsaLor.API.DTOs;

public class PedidoAcompanhamentoDto
{
    public int PedidoId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string NomeEntregador { get; set; } = string.Empty;
    public string TipoVeiculo { get; set; } = string.Empty;
    public string Placa { get; set; } = string.Empty;
    public DateTime? EntregueEm { get; set; }
}
