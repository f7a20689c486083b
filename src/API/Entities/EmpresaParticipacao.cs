/*
 * Stores a company's participation rule, with Split and TipoParticipacao as free text and both a
 * fixed and a percentage decimal value.
 */
namespace CalsaLor.API.Entities;

public class EmpresaParticipacao
{
    public int Id { get; set; }
    public int IdDaEmpresa { get; set; }
    public int CodigoDoBanco { get; set; }
    public string Split { get; set; } = string.Empty;
    public string TipoParticipacao { get; set; } = string.Empty;
    public decimal ValorFixo { get; set; }
    public decimal ValorPercentual { get; set; }
}
