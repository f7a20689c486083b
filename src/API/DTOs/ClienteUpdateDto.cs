/*
 * Carries editable client fields, without CPF or Email; NovaSenha is nullable, so a caller can
 * leave it unset.
 */
namespace CalsaLor.API.DTOs;

public class ClienteUpdateDto
{
    public string Nome { get; set; } = string.Empty;
    public string Sobrenome { get; set; } = string.Empty;
    public string? Apelido { get; set; }
    public string WhatsApp { get; set; } = string.Empty;
    public string? NovaSenha { get; set; }
}
