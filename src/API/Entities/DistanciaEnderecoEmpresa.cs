/*
 * Stores a distance in km between a client address and a company together with both coordinate
 * pairs used and the calculation time.
 */
namespace CalsaLor.API.Entities;

public class DistanciaEnderecoEmpresa
{
    public int Id { get; set; }
    public int EnderecoClienteId { get; set; }
    public int EmpresaId { get; set; }
    public decimal DistanciaKm { get; set; }
    public decimal LatitudeEndereco { get; set; }
    public decimal LongitudeEndereco { get; set; }
    public decimal LatitudeEmpresa { get; set; }
    public decimal LongitudeEmpresa { get; set; }
    public DateTime CalculadoEm { get; set; }
}
