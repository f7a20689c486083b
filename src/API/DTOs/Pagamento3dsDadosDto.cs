/*
 * Bundles, in one flat object, the RespostaPedido and Pedido ids, an optional amount, and the
 * client's name, CPF, contact and full address fields. Valor is a nullable decimal like
 * RespostaPedido.ValorTotal, so it can be null when that total is null, and Complemento is the
 * only nullable address field; all other strings default to empty rather than null.
 */
namespace CalsaLor.API.DTOs;

public class Pagamento3dsDadosDto
{
    public int RespostaPedidoId { get; set; }
    public int PedidoId { get; set; }
    public decimal? Valor { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Sobrenome { get; set; } = string.Empty;
    public string CPF { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Rua { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string? Complemento { get; set; }
    public string Bairro { get; set; } = string.Empty;
    public string Cidade { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string CEP { get; set; } = string.Empty;
}
