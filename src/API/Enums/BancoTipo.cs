namespace CalsaLor.API.Enums;

/// <summary>
/// Values are the banks' codes.
/// </summary>
public enum BancoTipo
{
    PagBank = 290,
    ASAAS = 461
}
