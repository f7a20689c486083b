/*
 * Carries a RespostaId chosen by the caller together with a FormaRecebimento enum value.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.DTOs;

public class EscolherOfertaDto
{
    public int RespostaId { get; set; }
    public FormaRecebimento FormaRecebimento { get; set; }
}
