/*
 * Holds one process-wide mutable flag, EmProducao, which starts false.
 */
namespace CalsaLor.API.Configurations;

public static class AmbienteConfig
{
    public static bool EmProducao = false;
}
