/*
 * Carries one requested item as a product id, quantity and optional note.
 */
namespace CalsaLor.API.DTOs;

public class PedidoItemCadastroDto
{
    public int ProdutoId { get; set; }
    public int Quantidade { get; set; }
    public string? Observacao { get; set; }
}
