/*
 * Stores one payment for a RespostaPedido: total and fee, a marketplace percentage and split
 * values, method and status, gateway identifiers, checkout or Pix data, and the raw JSON request
 * and response.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.Entities;

public class Pagamento
{
    public int Id { get; set; }
    public int RespostaPedidoId { get; set; }
    public RespostaPedido RespostaPedido { get; set; } = null!;
    public decimal? ValorTotal { get; set; }
    public decimal TaxaEntrega { get; set; }
    public decimal PercentualMarketplace { get; set; }
    public decimal? ValorMarketplace { get; set; }
    public decimal? ValorConveniencia { get; set; }
    public FormaPagamento FormaPagamento { get; set; }
    public PagamentoStatus Status { get; set; } = PagamentoStatus.Pendente;
    /// <summary>
    /// Defaults to the gateway name shown, so code that leaves it unset records that gateway.
    /// </summary>
    public string Gateway { get; set; } = "PagBank";
    public string? GatewayOrderId { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? PixQrCodeId { get; set; }
    public string? PixCopiaCola { get; set; }
    public string? PixQrCodePng { get; set; }
    public string? PixQrCodeBase64 { get; set; }
    public DateTime? PixExpiraEm { get; set; }
    public string? JsonRequisicao { get; set; }
    public string? JsonResposta { get; set; }
    /// <summary>
    /// Takes local time when the object is built, matching the mapping without time zone in
    /// AppDbContext; PagoEm stays null until assigned.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.Now;
    public DateTime? PagoEm { get; set; }
}
