/*
 * Carries a payment status both as a numeric StatusId and as text, with a success flag and
 * message.
 */
namespace CalsaLor.API.DTOs;

public class PagamentoStatusDto
{
    public bool Sucesso { get; set; }
    public int StatusId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? GatewayOrderId { get; set; }
    public string Mensagem { get; set; } = string.Empty;
}
