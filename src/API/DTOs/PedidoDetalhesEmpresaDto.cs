/*
 * Carries the company part of an order's detail: id, NomeFantasia, WhatsApp, full address and
 * coordinates. Its address names follow the Empresa entity (Logradouro, UF), not the client
 * address names (Rua, Estado), so mapping code must pair them by hand.
 */
namespace CalsaLor.API.DTOs;

public class PedidoDetalhesEmpresaDto
{
    public int Id { get; set; }
    public string NomeFantasia { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Logradouro { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string? Complemento { get; set; }
    public string Bairro { get; set; } = string.Empty;
    public string Cidade { get; set; } = string.Empty;
    public string UF { get; set; } = string.Empty;
    public string CEP { get; set; } = string.Empty;
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
}
