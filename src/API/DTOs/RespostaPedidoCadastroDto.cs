/*
 * Carries a company's response to an order: pricing, pickup option, optional link and note,
 * deadline in minutes and item prices. Itens is declared nullable yet starts as an empty list.
 */
namespace CalsaLor.API.DTOs;

public class RespostaPedidoCadastroDto
{
    public int PedidoId { get; set; }
    public int EmpresaId { get; set; }
    public decimal? ValorTotal { get; set; }
    public decimal TaxaEntrega { get; set; }
    public bool AceitaRetirada { get; set; }
    public string? LinkPagamento { get; set; }
    public string? Observacao { get; set; }
    public int PrazoEntregaMinutos { get; set; }
    public List<RespostaPedidoItemCadastroDto>? Itens { get; set; } = new();
}
