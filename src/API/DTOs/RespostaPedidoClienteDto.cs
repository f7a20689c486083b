/*
 * Carries one response as shown to the client, with the company as text and status as text.
 * Distance comes twice, as integer metres in DistanciaMetros and as a string in Distancia, while
 * the entity keeps DistanciaKm as a decimal.
 */
namespace CalsaLor.API.DTOs;

public class RespostaPedidoClienteDto
{
    public int Id { get; set; }
    public int CodigoDoBanco { get; set; }
    public string Empresa { get; set; } = string.Empty;
    public decimal? ValorTotal { get; set; }
    public decimal TaxaEntrega { get; set; }
    public bool AceitaRetirada { get; set; }
    public int? RetiradaEntrega { get; set; }
    public string? LinkPagamento { get; set; }
    public string? Observacao { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CriadoEm { get; set; }
    public int DistanciaMetros { get; set; }
    public string Distancia { get; set; } = string.Empty;
}
