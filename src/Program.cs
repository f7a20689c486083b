using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using CalsaLor.Api.Services;
using CalsaLor.API.Configurations;
using CalsaLor.API.Data;
using CalsaLor.API.Services;
using CalsaLor.Services;
using CalsaLor.Services.Payments.Asaas;
using CalsaLor.Services.Payments.PagBank;
using CalsaLor.Services.Payments.PagBank.Builders;
using CalsaLor.Services.Payments.PagBank.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));

builder.Services.AddControllers();

// The token that ClientesController gives at sign-up and login, signed with the same key.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters
    {
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(builder.Configuration["Jwt:Key"]!)),
        ValidateIssuer = false,
        ValidateAudience = false
    });

builder.Services.Configure<PagBankOptions>(builder.Configuration.GetSection("PagBank"));
builder.Services.Configure<AsaasOptions>(builder.Configuration.GetSection("Asaas"));
builder.Services.Configure<ForwardedHeadersOptions>(options =>
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor);

builder.Services.AddHttpClient<GeolocalizacaoService>();
builder.Services.AddHttpClient<DistanciaService>();
builder.Services.AddHttpClient<AsaasPaymentService>();
builder.Services.AddHttpClient<IPagBankClient, PagBankApiClient>();

builder.Services.AddScoped<PagamentoService>();
builder.Services.AddScoped<PagBankOrderService>();
builder.Services.AddScoped<OrderBuilder>();
builder.Services.AddScoped<EmailService>();
builder.Services.AddScoped<PagamentoWebhookService>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.UseForwardedHeaders();
app.UseStaticFiles();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program
{
}
