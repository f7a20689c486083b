/*
 * Carries a product category's id, name and optional icon to callers.
 */
namespace CalsaLor.API.DTOs;

public class CategoriaProdutoDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? Icone { get; set; }
}
