/*
 * Company approval states numbered from 1; default 0 matches none.
 */
namespace CalsaLor.API.Enums;

public enum EmpresaStatus
{
    Pendente = 1,
    Aprovada = 2,
    Rejeitada = 3,
    Bloqueada = 4
}
