/*
 * Carries dashboard figures for a company: three order counts, a decimal revenue total and a
 * status text.
 */
namespace CalsaLor.API.DTOs;

public class DashboardConvenienciaDto
{
    public int PedidosRecebidos { get; set; }
    public int RespostasEnviadas { get; set; }
    public int PedidosGanhos { get; set; }
    public decimal Faturamento { get; set; }
    public string StatusConveniencia { get; set; } = string.Empty;
}
