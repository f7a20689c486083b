/*
 * Carries a stored address back to the caller. Compared with the entity it drops ClienteId, Ativo
 * and the municipality and state codes, so none of these reach the caller through this type.
 */
namespace CalsaLor.API.DTOs;

public class EnderecoClienteDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Rua { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string? Complemento { get; set; }
    public string Bairro { get; set; } = string.Empty;
    public string Cidade { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string CEP { get; set; } = string.Empty;
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public bool Principal { get; set; }
}
