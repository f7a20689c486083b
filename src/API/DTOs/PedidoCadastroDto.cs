/*
 * Carries a new order: client id, delivery address id, optional notes and its item list.
 */
namespace CalsaLor.API.DTOs;

public class PedidoCadastroDto
{
    public int ClienteId { get; set; }
    public int EnderecoClienteId { get; set; }
    public string? Observacoes { get; set; }
    public List<PedidoItemCadastroDto> Itens { get; set; } = new();
}
