/*
 * Carries the result of a login: the client's id, names and email plus a token string.
 */
namespace CalsaLor.API.DTOs;

public class ClienteLoginRespostaDto
{
    public int ClienteId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Apelido { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}
