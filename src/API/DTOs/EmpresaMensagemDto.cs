/*
 * Mirrors the EmpresaMensagem entity: a Codigo key, a type and a message text.
 */
namespace CalsaLor.API.DTOs;

public class EmpresaMensagemDto
{
    public int Codigo { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Mensagem { get; set; } = string.Empty;
}
