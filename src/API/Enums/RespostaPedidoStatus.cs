/*
 * States of a reply to an order, numbered 1 to 4.
 */
namespace CalsaLor.API.Enums;

public enum RespostaPedidoStatus
{
    Enviada = 1,
    Escolhida = 2,
    Perdida = 3,
    Expirada = 4
}
