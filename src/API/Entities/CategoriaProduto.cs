/*
 * Stores a product category with an optional icon, an active flag and an integer Ordem for
 * ordering.
 */
namespace CalsaLor.API.Entities;

public class CategoriaProduto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? Icone { get; set; }
    public bool Ativo { get; set; }
    public int Ordem { get; set; }
}
