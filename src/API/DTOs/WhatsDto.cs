/*
 * Mirrors the Whats entity: id, company id, name and WhatsApp number.
 */
namespace CalsaLor.API.DTOs;

public class WhatsDto
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
}
