// Stand-in server for the outside services the API calls: PagBank, Asaas and Google Maps.
// In-memory state only; nothing here is the real services' code.
using CalsaLor.Stubs;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPagBank();
app.MapAsaas();
app.MapGoogleMaps();

app.Run();
