/*
 * Carries the courier name, a TipoVeiculo enum value and an optional plate for a delivery.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.DTOs;

public class SaiuParaEntregaDto
{
    public string NomeEntregador { get; set; } = string.Empty;
    public TipoVeiculo TipoVeiculo { get; set; }
    public string? Placa { get; set; }
}
