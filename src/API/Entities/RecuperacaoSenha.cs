/*
 * Stores a recovery token for a client with creation and expiry times, separate Utilizado and
 * Ativo flags, and an optional requester IP.
 */
namespace CalsaLor.API.Entities;

public class RecuperacaoSenha
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public Cliente Cliente { get; set; } = null!;
    public string Token { get; set; } = string.Empty;
    public DateTime DataCriacao { get; set; }
    public DateTime DataExpiracao { get; set; }
    public bool Utilizado { get; set; }
    public bool Ativo { get; set; }
    public string? IpSolicitacao { get; set; }
}
