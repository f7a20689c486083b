/*
 * Delivery or pickup, numbered from 1; default 0 is unnamed.
 */
namespace CalsaLor.API.Enums;

public enum FormaRecebimento
{
    Entrega = 1,
    Retirada = 2
}
