/*
 * Carries the delivery part of an order's detail; TipoVeiculo is text here, and EntregueEm stays
 * null until set.
 */
namespace CalsaLor.API.DTOs;

public class PedidoDetalhesEntregaDto
{
    public int Id { get; set; }
    public string NomeEntregador { get; set; } = string.Empty;
    public string TipoVeiculo { get; set; } = string.Empty;
    public string? Placa { get; set; }
    public DateTime SaiuParaEntregaEm { get; set; }
    public DateTime? EntregueEm { get; set; }
}
