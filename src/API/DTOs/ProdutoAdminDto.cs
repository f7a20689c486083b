/*
 * Carries a catalog product for administration: the editable fields of ProdutoAdminCadastroDto
 * plus Id and the category name as text.
 */
namespace CalsaLor.API.DTOs;

public class ProdutoAdminDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? GTIN13 { get; set; }
    public int CategoriaProdutoId { get; set; }
    public string CategoriaProduto { get; set; } = string.Empty;
    public bool Ativo { get; set; }
    public string? Foto { get; set; }
}
