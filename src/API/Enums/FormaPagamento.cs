/*
 * NaoInformado is 0, so a default value still maps to a member.
 */
namespace CalsaLor.API.Enums;

public enum FormaPagamento
{
    NaoInformado = 0,
    Pix = 1,
    CartaoCredito = 2,
    CartaoDebito = 3
}
