/*
 * Carries a client's registration input: personal data, contact details, a password and two
 * acceptance flags, with Apelido as the only nullable text field.
 */
namespace CalsaLor.API.DTOs;

public class ClienteCadastroDto
{
    public string Nome { get; set; } = string.Empty;
    public string Sobrenome { get; set; } = string.Empty;
    public string? Apelido { get; set; }
    public string CPF { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Senha { get; set; } = string.Empty;
    public bool AceitouTermosUso { get; set; }
    public bool AceitouPoliticaPrivacidade { get; set; }
}
