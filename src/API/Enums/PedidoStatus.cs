/*
 * Order states numbered 1 to 7; zero is not a state.
 */
namespace CalsaLor.API.Enums;

public enum PedidoStatus
{
    Aberto = 1,
    AguardandoPagamento = 2,
    EmSeparacao = 3,
    SaiuParaEntrega = 4,
    Finalizado = 5,
    Cancelado = 6,
    Expirado = 7
}
