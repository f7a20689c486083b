namespace CalsaLor.Api.Services;

/// <summary>
/// Handed to PagamentosController; none of its members is called yet.
/// </summary>
public class PagamentoWebhookService
{
}
