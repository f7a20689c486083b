/*
 * Carries a client's full profile for display, with no password field; unlike the registration
 * input, Apelido here is non-nullable and defaults to an empty string.
 */
namespace CalsaLor.API.DTOs;

public class ClienteDetalheDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Sobrenome { get; set; } = string.Empty;
    public string Apelido { get; set; } = string.Empty;
    public string CPF { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool Ativo { get; set; }
    public DateTime DataCadastro { get; set; }
}
