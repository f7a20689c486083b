/*
 * Carries one order row for administration, linking the response, order, client and company ids
 * with display names and a nullable total.
 */
namespace CalsaLor.API.DTOs;

public class PedidoPagoAdminDto
{
    public int RespostaPedidoId { get; set; }
    public int PedidoId { get; set; }
    public int ClienteId { get; set; }
    public string NomeCliente { get; set; } = string.Empty;
    public int EmpresaId { get; set; }
    public string NomeFantasia { get; set; } = string.Empty;
    public decimal? ValorTotal { get; set; }
}
