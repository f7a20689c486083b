/*
 * Carries the email and password submitted for a login.
 */
namespace CalsaLor.API.DTOs;

public class ClienteLoginDto
{
    public string Email { get; set; } = string.Empty;
    public string Senha { get; set; } = string.Empty;
}
