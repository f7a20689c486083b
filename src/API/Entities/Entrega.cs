/*
 * Stores one delivery of an order with the courier name, a TipoVeiculo enum value, an optional
 * plate and its times.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.Entities;

public class Entrega
{
    public int Id { get; set; }
    public int PedidoId { get; set; }
    public string NomeEntregador { get; set; } = string.Empty;
    public TipoVeiculo TipoVeiculo { get; set; }
    public string? Placa { get; set; }
    /// <summary>
    /// Takes local DateTime.Now when the object is built; EntregueEm stays null until assigned.
    /// </summary>
    public DateTime SaiuParaEntregaEm { get; set; } = DateTime.Now;
    public DateTime? EntregueEm { get; set; }
}
