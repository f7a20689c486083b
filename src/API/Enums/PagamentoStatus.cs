/*
 * Payment states numbered 1 to 7; default 0 matches no member.
 */
namespace CalsaLor.API.Enums;

public enum PagamentoStatus
{
    Pendente = 1,
    CheckoutCriado = 2,
    Pago = 3,
    Cancelado = 4,
    Expirado = 5,
    Estornado = 6,
    Erro = 7
}
