/*
 * Stores a system tip text with an Ativa flag.
 */
namespace CalsaLor.API.Entities;

public class DicaSistema
{
    public int Id { get; set; }
    public string Texto { get; set; } = string.Empty;
    public bool Ativa { get; set; }
}
