/*
 * Stores a catalog product with optional GTIN13 and Foto, its category navigation, an active flag
 * and an integer Ordem.
 */
namespace CalsaLor.API.Entities;

public class Produto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? GTIN13 { get; set; }
    public int CategoriaProdutoId { get; set; }
    public CategoriaProduto CategoriaProduto { get; set; } = null!;
    public bool Ativo { get; set; }
    public string? Foto { get; set; }
    public int Ordem { get; set; }
}
