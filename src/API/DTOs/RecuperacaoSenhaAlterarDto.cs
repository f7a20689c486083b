/*
 * Carries a recovery token with the new password given twice for confirmation.
 */
namespace CalsaLor.API.DTOs;

public class RecuperacaoSenhaAlterarDto
{
    public string Token { get; set; } = string.Empty;
    public string NovaSenha { get; set; } = string.Empty;
    public string ConfirmarSenha { get; set; } = string.Empty;
}
