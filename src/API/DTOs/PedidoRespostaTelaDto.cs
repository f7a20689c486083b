/*
 * Carries an order's data for building a response: distance in km, suggested deadline, suggested
 * delivery fee and items.
 */
namespace CalsaLor.API.DTOs;

public class PedidoRespostaTelaDto
{
    public int PedidoId { get; set; }
    public decimal DistanciaKm { get; set; }
    public int PrazoSugerido { get; set; }
    public decimal TaxaEntregaSugerida { get; set; }
    public List<PedidoRespostaTelaItemDto> Itens { get; set; } = new();
}
