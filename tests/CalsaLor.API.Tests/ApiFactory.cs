using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CalsaLor.API.Data;

namespace CalsaLor.API.Tests;

/// <summary>
/// The real Program over a PostgreSQL database of its own, dropped when the tests end.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    private readonly string _banco = $"calsalor_testes_{Guid.NewGuid():N}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, configuracao) => configuracao.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = $"Host=localhost;Port=5432;Database={_banco};Username=calsalor;Password=calsalor"
        }));

        // The test server has no client address: the one a test sends in X-Forwarded-For is taken.
        builder.ConfigureTestServices(services => services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.KnownIPNetworks.Clear();
            options.KnownProxies.Clear();
        }));
    }

    /// <summary>
    /// For the rows that no route creates (stores, categories, tips) and for reading what a route stored;
    /// what the action adds is saved after it.
    /// </summary>
    public async Task<T> NoBancoAsync<T>(Func<AppDbContext, Task<T>> acao)
    {
        using var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var resultado = await acao(context);
        await context.SaveChangesAsync();
        return resultado;
    }

    public override async ValueTask DisposeAsync()
    {
        await NoBancoAsync(context => context.Database.EnsureDeletedAsync());
        await base.DisposeAsync();
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFactory>
{
}

public static class RespostaJson
{
    public static async Task<JsonElement> JsonAsync(this HttpResponseMessage resposta)
    {
        var texto = await resposta.Content.ReadAsStringAsync();
        Assert.True(resposta.IsSuccessStatusCode, $"{(int)resposta.StatusCode}: {texto}");
        return texto.Length == 0 ? default : JsonDocument.Parse(texto).RootElement.Clone();
    }
}
