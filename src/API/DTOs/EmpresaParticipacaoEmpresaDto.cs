/*
 * Carries only a company's id, NomeFantasia and RazaoSocial.
 */
namespace CalsaLor.API.DTOs;

public class EmpresaParticipacaoEmpresaDto
{
    public int Id { get; set; }
    public string NomeFantasia { get; set; } = string.Empty;
    public string RazaoSocial { get; set; } = string.Empty;
}
