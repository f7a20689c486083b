/*
 * Carries only the email address for a password recovery request.
 */
namespace CalsaLor.API.DTOs;

public class RecuperacaoSenhaSolicitarDto
{
    public string Email { get; set; } = string.Empty;
}
