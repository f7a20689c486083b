/*
 * Carries one order's detail for its client, with the address flattened into a single string and a
 * simple item list.
 */
namespace CalsaLor.API.DTOs;

public class PedidoClienteDetalheDto
{
    public int PedidoId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CriadoEm { get; set; }
    public string? Observacoes { get; set; }
    public string Endereco { get; set; } = string.Empty;
    public List<PedidoClienteItemDto> Itens { get; set; } = new();
}
