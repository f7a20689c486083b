/*
 * Stores a client account: identity, contact, SenhaHash, the acceptance flags with the terms
 * version and acceptance time, and audit timestamps. UltimoLogin is nullable and stays null until
 * assigned; the other DateTime fields are non-nullable and hold DateTime.MinValue if never set.
 */
namespace CalsaLor.API.Entities;

public class Cliente
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Sobrenome { get; set; } = string.Empty;
    public string Apelido { get; set; } = string.Empty;
    public string CPF { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string SenhaHash { get; set; } = string.Empty;
    public bool AceitouTermosUso { get; set; }
    public bool AceitouPoliticaPrivacidade { get; set; }
    public string VersaoTermosUso { get; set; } = string.Empty;
    public DateTime DataAceite { get; set; }
    public DateTime DataCadastro { get; set; }
    public DateTime UltimaAlteracao { get; set; }
    public DateTime? UltimoLogin { get; set; }
    public bool Ativo { get; set; }
}
