namespace CalsaLor.API.Helpers;

public static class DistanciaHelper
{
    private const double RaioTerraMetros = 6371000;

    /// <summary>
    /// Road distance is estimated as the straight line times this factor.
    /// </summary>
    private const double FatorPercurso = 1.3;

    /// <summary>
    /// Great-circle (haversine) distance in metres between two points.
    /// </summary>
    public static double CalcularDistanciaMetros(decimal latitudeOrigem, decimal longitudeOrigem, decimal latitudeDestino, decimal longitudeDestino)
    {
        var lat1 = ParaRadianos((double)latitudeOrigem);
        var lat2 = ParaRadianos((double)latitudeDestino);
        var deltaLat = lat2 - lat1;
        var deltaLon = ParaRadianos((double)(longitudeDestino - longitudeOrigem));

        var a = Math.Sin(deltaLat / 2) * Math.Sin(deltaLat / 2)
            + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(deltaLon / 2) * Math.Sin(deltaLon / 2);

        return RaioTerraMetros * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    public static double AproximarDistanciaPercorrida(double distanciaMetros)
    {
        return distanciaMetros * FatorPercurso;
    }

    /// <summary>
    /// Metres under a kilometre, e.g. "850 m"; otherwise kilometres with one decimal, e.g. "2,4 km".
    /// </summary>
    public static string Formatar(double metros)
    {
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        if (metros < 1000)
            return $"{Math.Round(metros).ToString("0", cultura)} m";

        return $"{(metros / 1000).ToString("0.0", cultura)} km";
    }

    private static double ParaRadianos(double graus) => graus * Math.PI / 180;
}
