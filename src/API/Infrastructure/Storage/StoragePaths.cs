namespace CalsaLor.API.Infrastructure.Storage;

public static class StoragePaths
{
    /// <summary>
    /// Product photos live under the web root, so they are served by their file name.
    /// </summary>
    public static string Produtos(IWebHostEnvironment environment)
    {
        return Path.Combine(environment.WebRootPath, "produtos");
    }
}
