/*
 * Stores a company's response to an order: bank code, nullable total, delivery fee, pickup option,
 * optional link and note, distance in km, deadline in minutes, status and its items.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.Entities;

public class RespostaPedido
{
    public int Id { get; set; }
    public int PedidoId { get; set; }
    public Pedido Pedido { get; set; } = null!;
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;
    public int CodigoDoBanco { get; set; }
    public decimal? ValorTotal { get; set; }
    public decimal TaxaEntrega { get; set; }
    public bool AceitaRetirada { get; set; }
    public string? LinkPagamento { get; set; }
    public string? Observacao { get; set; }
    public decimal DistanciaKm { get; set; }
    public int PrazoEntregaMinutos { get; set; }
    public RespostaPedidoStatus Status { get; set; } = RespostaPedidoStatus.Enviada;
    public DateTime CriadoEm { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts as an empty list, so code can add items before saving without a null check.
    /// </summary>
    public List<RespostaPedidoItem> Itens { get; set; } = new();
}
