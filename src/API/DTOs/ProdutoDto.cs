/*
 * Carries a minimal product: id, name and category id.
 */
namespace CalsaLor.API.DTOs;

public class ProdutoDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public int CategoriaProdutoId { get; set; }
}
