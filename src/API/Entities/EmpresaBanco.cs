/*
 * Stores a company's bank account link; its key is Codigo, set in AppDbContext, and
 * CodigoDaEmpresa holds the company's id.
 */
namespace CalsaLor.API.Entities;

public class EmpresaBanco
{
    public int Codigo { get; set; }
    public int CodigoDaEmpresa { get; set; }
    public int CodigoDoBanco { get; set; }
    public bool Ativo { get; set; }
    public string Agencia { get; set; } = string.Empty;
    public string Conta { get; set; } = string.Empty;
    public string DV { get; set; } = string.Empty;
    public string? AccountID { get; set; }
}
