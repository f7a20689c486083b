/*
 * Carries one priced item of a response: product id, quantity, unit price and note.
 */
namespace CalsaLor.API.DTOs;

public class RespostaPedidoItemCadastroDto
{
    public int ProdutoId { get; set; }
    public int Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public string? Observacao { get; set; }
}
