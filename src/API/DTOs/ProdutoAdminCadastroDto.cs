/*
 * Carries a product's editable catalog fields; GTIN13 and Foto are nullable.
 */
namespace CalsaLor.API.DTOs;

public class ProdutoAdminCadastroDto
{
    public string Nome { get; set; } = string.Empty;
    public string? GTIN13 { get; set; }
    public int CategoriaProdutoId { get; set; }
    public bool Ativo { get; set; }
    public string? Foto { get; set; }
}
