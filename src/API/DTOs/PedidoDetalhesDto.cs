/*
 * Aggregates one order's full detail. Each nested part (company, delivery address, chosen
 * response, payment and delivery) is nullable, so any of them may be null and readers must check
 * before use.
 */
namespace CalsaLor.API.DTOs;

public class PedidoDetalhesDto
{
    public int PedidoId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CriadoEm { get; set; }
    public string? Observacoes { get; set; }
    public string? FormaRecebimento { get; set; }
    public PedidoDetalhesEmpresaDto? Empresa { get; set; }
    public PedidoDetalhesEnderecoDto? EnderecoEntrega { get; set; }
    public PedidoDetalhesRespostaDto? Resposta { get; set; }
    public PedidoDetalhesPagamentoDto? Pagamento { get; set; }
    public PedidoDetalhesEntregaDto? Entrega { get; set; }
}
