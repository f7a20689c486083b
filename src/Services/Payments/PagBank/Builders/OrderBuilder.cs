using Microsoft.Extensions.Options;
using CalsaLor.API.Configurations;
using CalsaLor.API.Entities;
using CalsaLor.API.Enums;
using CalsaLor.API.Services;

namespace CalsaLor.Services.Payments.PagBank.Builders;

/// <summary>
/// Builds the body of PagBank's POST orders: a PIX QR code, or a card charge, for the payment's
/// amount, with the split between the primary account and the store's account when one is given.
/// </summary>
public class OrderBuilder
{
    private readonly PagBankOptions _options;

    public OrderBuilder(IOptions<PagBankOptions> options)
    {
        _options = options.Value;
    }

    public Dictionary<string, object?> Build(
        Pagamento pagamento,
        Cliente cliente,
        FormaPagamento formaPagamento,
        string encryptedCard,
        string securityCode,
        int installments,
        string authenticationId,
        string cardHolderName,
        string cardHolderTaxId,
        PaymentSplitConfiguration? split)
    {
        var valorCentavos = (int)Math.Round((pagamento.ValorTotal ?? 0m) * 100m);
        var telefone = new string(cliente.WhatsApp.Where(char.IsDigit).ToArray());
        var descricao = $"Pedido CalsaLor #{pagamento.RespostaPedidoId}";

        var order = new Dictionary<string, object?>
        {
            ["reference_id"] = $"PNM-{pagamento.Id}",
            ["customer"] = new
            {
                name = $"{cliente.Nome} {cliente.Sobrenome}".Trim(),
                email = cliente.Email,
                tax_id = CpfValidator.Normalize(cliente.CPF),
                phones = telefone.Length > 2
                    ? new[] { new { country = "55", area = telefone[..2], number = telefone[2..], type = "MOBILE" } }
                    : null
            },
            ["items"] = new[]
            {
                new { reference_id = $"RESPOSTA-{pagamento.RespostaPedidoId}", name = descricao, quantity = 1, unit_amount = valorCentavos }
            }
        };

        var splits = split is null ? null : CriarSplits(split, valorCentavos);

        if (formaPagamento == FormaPagamento.Pix)
        {
            order["qr_codes"] = new[]
            {
                new
                {
                    amount = new { value = valorCentavos },
                    expiration_date = DateTimeOffset.Now.AddMinutes(30).ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                    splits
                }
            };
        }
        else
        {
            order["charges"] = new[]
            {
                new
                {
                    reference_id = $"PNM-{pagamento.Id}",
                    description = descricao,
                    amount = new { value = valorCentavos, currency = "BRL" },
                    payment_method = new
                    {
                        type = formaPagamento == FormaPagamento.CartaoDebito ? "DEBIT_CARD" : "CREDIT_CARD",
                        installments,
                        capture = true,
                        card = new
                        {
                            encrypted = encryptedCard,
                            security_code = securityCode,
                            holder = new
                            {
                                name = cardHolderName,
                                tax_id = CpfValidator.Normalize(cardHolderTaxId)
                            },
                            store = false
                        },
                        authentication_method = string.IsNullOrWhiteSpace(authenticationId)
                            ? null
                            : new { type = "THREEDS", id = authenticationId }
                    },
                    splits
                }
            };
        }

        if (!string.IsNullOrWhiteSpace(_options.WebhookUrl))
            order["notification_urls"] = new[] { _options.WebhookUrl };

        return order;
    }

    /// <summary>
    /// FIXED splits are in cents, the primary account keeping the rest of the total;
    /// PERCENTAGE splits give the primary account the rest of 100%.
    /// </summary>
    private object CriarSplits(PaymentSplitConfiguration split, int valorCentavos)
    {
        var fixo = split.TipoParticipacao == "ValorFixo";
        var valorConveniencia = fixo ? (int)Math.Round(split.ValorFixo * 100m) : split.ValorPercentual;
        var valorPrincipal = fixo ? valorCentavos - (int)valorConveniencia : 100m - split.ValorPercentual;

        return new
        {
            method = fixo ? "FIXED" : "PERCENTAGE",
            receivers = new[]
            {
                new { account = new { id = _options.PrimaryAccountId.Trim() }, amount = new { value = valorPrincipal } },
                new { account = new { id = split.ReceiverAccountId }, amount = new { value = valorConveniencia } }
            }
        };
    }
}
