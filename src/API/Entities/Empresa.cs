/*
 * Stores a company: names, WhatsApp, street address with UF and CEP, coordinates, an optional
 * region, its pickup and delivery mode, an EmpresaStatus and a flag for taking only orders whose
 * products are in stock.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.Entities;

/// <summary>
/// RetiradaEntrega: 0 pickup only, 1 delivery only, 2 both.
/// </summary>
public class Empresa
{
    public int Id { get; set; }
    public string NomeFantasia { get; set; } = string.Empty;
    public string RazaoSocial { get; set; } = string.Empty;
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
    public int? Regiao { get; set; }
    /// <summary>
    /// Nullable, so a company can also have no mode at all, besides the three values listed above.
    /// </summary>
    public int? RetiradaEntrega { get; set; }
    public EmpresaStatus Status { get; set; }
    public bool ReceberSomentePedidosComProdutosEmEstoque { get; set; }
}
