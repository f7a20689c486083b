/*
 * Carries a product for the app with its category name as text.
 */
namespace CalsaLor.API.DTOs;

public class ProdutoAppDto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string? Foto { get; set; }
}
