/*
 * Vehicle kinds numbered from 1, with Outro for anything unlisted.
 */
namespace CalsaLor.API.Enums;

public enum TipoVeiculo
{
    Moto = 1,
    Carro = 2,
    Bicicleta = 3,
    Patinete = 4,
    Outro = 5
}
