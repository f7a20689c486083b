/*
 * Carries a summary row for a client, with a count of addresses instead of the address list
 * itself.
 */
namespace CalsaLor.API.DTOs;

public class ClienteDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool Ativo { get; set; }
    public DateTime DataCadastro { get; set; }
    public int QuantidadeEnderecos { get; set; }
}
