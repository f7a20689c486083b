/*
 * Carries one row of a client's order list with item and offer counts. Every field about the
 * chosen company, payment and receipt is nullable, and FormaRecebimento and FormaPagamento travel
 * as strings.
 */
namespace CalsaLor.API.DTOs;

public class PedidoClienteDto
{
    public int PedidoId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CriadoEm { get; set; }
    public int QuantidadeItens { get; set; }
    public int QuantidadeOfertas { get; set; }
    public decimal? ValorTotal { get; set; }
    public string? FormaRecebimento { get; set; }
    public int? EmpresaId { get; set; }
    public string? EmpresaNomeFantasia { get; set; }
    public string? FormaPagamento { get; set; }
    public string? StatusPagamento { get; set; }
}
