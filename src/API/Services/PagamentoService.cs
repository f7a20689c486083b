/*
 * Starts a payment for an order response through one of two gateways, PagBank or ASAAS, and later
 * reports its status, QR code image and checkout data. CriarPagamentoAsync loads the response,
 * rejects unsupported banks, and resolves the optional split with ObterConfiguracaoSplitAsync. It
 * then either hands off to CriarPagamentoAsaasAsync or builds and sends a PagBank order itself.
 * Both paths record a Pagamento row in AppDbContext and update it after the gateway answers.
 * ConsultarStatusAsync refreshes only ASAAS payments from the gateway; the other methods are
 * read-only lookups. Every public entry point works on the latest Pagamento for a response, so the
 * order in which rows are saved matters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using CalsaLor.API.Configurations;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Enums;
using CalsaLor.Services.Payments;
using CalsaLor.Services.Payments.Asaas;
using CalsaLor.Services.Payments.PagBank;
using CalsaLor.Services.Payments.PagBank.Builders;
using CalsaLor.Services.Payments.PagBank.Contracts.Responses;
using CalsaLor.Services.Payments.PagBank.Services;

namespace CalsaLor.API.Services
{
    /// <summary>
    /// Converts gateway errors and validation failures into PagamentoResultadoDto values with
    /// Sucesso false rather than throwing. A caller branches on Sucesso and Mensagem and does not
    /// need to catch.
    /// </summary>
    public class PagamentoService
    {
        /// <summary>
        /// Shared unit of work. Each path adds or edits tracked entities and calls SaveChangesAsync
        /// at fixed points, so partial progress is persisted between gateway calls.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly OrderBuilder _orderBuilder;
        private readonly PagBankOrderService _pagBankOrderService;
        private readonly AsaasPaymentService _asaasPaymentService;
        /// <summary>
        /// Snapshot of the PagBank options taken once in the constructor. Only PrimaryAccountId is
        /// read here, to check split configuration.
        /// </summary>
        private readonly PagBankOptions _pagBankOptions;

        public PagamentoService(AppDbContext context, OrderBuilder orderBuilder, PagBankOrderService pagBankOrderService, AsaasPaymentService asaasPaymentService, IOptions<PagBankOptions> pagBankOptions)
        {
            _context = context;
            _orderBuilder = orderBuilder;
            _pagBankOrderService = pagBankOrderService;
            _asaasPaymentService = asaasPaymentService;
            _pagBankOptions = pagBankOptions.Value;
        }

        /// <summary>
        /// The card parameters come in two sets: encryptedCard, securityCode, installments and
        /// authenticationId are for PagBank, and the asaasCard* values are raw digits for ASAAS.
        /// Each path ignores the other set. Any exception, including the "not found" one thrown
        /// below, ends in the catch and becomes a failed result whose message is the exception
        /// text.
        /// </summary>
        public async Task<PagamentoResultadoDto> CriarPagamentoAsync(int respostaPedidoId, FormaPagamento formaPagamento, string encryptedCard, string securityCode, int installments, string authenticationId, string cardHolderName, string cardHolderTaxId, string asaasCardNumber, string asaasCardExpiryMonth, string asaasCardExpiryYear, string asaasCardCcv, string remoteIp)
        {
            try
            {
                var resposta = await _context.RespostasPedidos
                    .FirstOrDefaultAsync(x => x.Id == respostaPedidoId);

                if (resposta == null)
                    throw new Exception("Resposta do pedido não encontrada.");

                // Accepts only the PagBank and ASAAS bank codes. Any other code stops here, before
                // any row is written, with an empty gateway name.
                if (resposta.CodigoDoBanco is not ((int)BancoTipo.PagBank or (int)BancoTipo.ASAAS))
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = "",
                        FormaPagamento = formaPagamento,
                        Mensagem = "Banco ausente ou não suportado para esta resposta."
                    };
                }

                // Split is resolved before branching so both gateways share the same rules. A null
                // split with no error means "no split", and a configuration error blocks payment
                // entirely.
                var (split, splitError) = await ObterConfiguracaoSplitAsync(resposta);
                if (splitError is not null)
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = resposta.CodigoDoBanco == (int)BancoTipo.ASAAS ? "ASAAS" : "PagBank",
                        FormaPagamento = formaPagamento,
                        Mensagem = splitError
                    };
                }

                // ASAAS has its own validation, duplicate checks and persistence. Everything below
                // this branch is PagBank only.
                if (resposta.CodigoDoBanco == (int)BancoTipo.ASAAS)
                {
                    return await CriarPagamentoAsaasAsync(resposta, formaPagamento, cardHolderName, cardHolderTaxId, asaasCardNumber, asaasCardExpiryMonth, asaasCardExpiryYear, asaasCardCcv, remoteIp, split);
                }

                var isCardPayment = formaPagamento == FormaPagamento.CartaoCredito
                    || formaPagamento == FormaPagamento.CartaoDebito;

                // PagBank card payments need a valid holder CPF and name. PIX skips both checks,
                // so these values may be empty for PIX.
                if (isCardPayment && !CpfValidator.IsValid(cardHolderTaxId))
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = "PagBank",
                        FormaPagamento = formaPagamento,
                        Mensagem = "Informe um CPF válido do titular do cartão."
                    };
                }

                if (isCardPayment && string.IsNullOrWhiteSpace(cardHolderName))
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = "PagBank",
                        FormaPagamento = formaPagamento,
                        Mensagem = "Informe o nome do titular do cartão."
                    };
                }

                // With a split configured, a debit card is refused, while PIX and credit card may
                // go on with the split attached to the order.
                if (split is not null && formaPagamento == FormaPagamento.CartaoDebito)
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = "PagBank",
                        FormaPagamento = formaPagamento,
                        Mensagem = "O split PagBank está disponível nesta integração para PIX e cartão de crédito, mas não para cartão de débito."
                    };
                }

                // Fixed 10/90 breakdown independent of the split configuration. For example,
                // ValorTotal 200 gives ValorMarketplace 20 and ValorConveniencia 180.
                var pagamento = new Pagamento
                {
                    RespostaPedidoId = resposta.Id,
                    ValorTotal = resposta.ValorTotal,
                    TaxaEntrega = resposta.TaxaEntrega,
                    PercentualMarketplace = 10,
                    ValorMarketplace = resposta.ValorTotal * 0.10m,
                    ValorConveniencia = resposta.ValorTotal * 0.90m,
                    FormaPagamento = formaPagamento
                };

                _context.Pagamentos.Add(pagamento);
                // The row is persisted before the gateway is called. A later gateway failure
                // therefore still leaves a Pagamento for this response, and that is the row
                // ObterQrCodeAsync and ConsultarStatusAsync pick as the latest.
                await _context.SaveChangesAsync();

                // FirstAsync throws if the order or customer is missing. The outer catch turns
                // that into a failed result, leaving the already saved Pagamento in place.
                var pedido = await _context.Pedidos
                    .FirstAsync(x => x.Id == resposta.PedidoId);

                var cliente = await _context.Clientes
                    .FirstAsync(x => x.Id == pedido.ClienteId);

                // The builder receives both the entity and the split, so the amounts sent to
                // PagBank come from the Pagamento just created and from the participation rules.
                var order = _orderBuilder.Build(
                    pagamento,
                    cliente,
                    formaPagamento,
                    encryptedCard,
                    securityCode,
                    installments,
                    authenticationId,
                    cardHolderName,
                    cardHolderTaxId,
                    split);

                var requestJson = JsonSerializer.Serialize(
                    order,
                    new JsonSerializerOptions { WriteIndented = true });

                // The stored request JSON is first passed through
                // PagBankApiClient.SanitizarDadosSensiveisCartao. The console dump below goes
                // through the same call.
                pagamento.JsonRequisicao = PagBankApiClient.SanitizarDadosSensiveisCartao(requestJson);

                await _context.SaveChangesAsync();

                Console.WriteLine("===== JSON ENVIADO AO PAGBANK =====");
                Console.WriteLine(PagBankApiClient.SanitizarDadosSensiveisCartao(JsonSerializer.Serialize(
                    order,
                    new JsonSerializerOptions { WriteIndented = true })));
                Console.WriteLine("==================================");

                // A null response leaves the Pagamento with its request JSON but no GatewayOrderId
                // or response JSON.
                var response = await _pagBankOrderService.CriarOrderAsync(order);

                if (response == null)
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = pagamento.Gateway,
                        FormaPagamento = formaPagamento,
                        Mensagem = "O PagBank não retornou nenhuma resposta."
                    };
                }

                // The gateway order id is assigned here but only persisted by one of the later
                // SaveChangesAsync calls.
                pagamento.GatewayOrderId = response.Id;

                if (formaPagamento == FormaPagamento.CartaoCredito || formaPagamento == FormaPagamento.CartaoDebito)
                {
                    // For cards only the first charge is inspected. Its status is compared
                    // case-insensitively, so "declined" and "DECLINED" both mark the payment as
                    // Erro.
                    var charge = response.Charges.FirstOrDefault();
                    if (charge != null)
                    {
                        var status = charge.Status?.ToUpperInvariant();
                        if (status == "DECLINED")
                        {
                            pagamento.Status = PagamentoStatus.Erro;
                            pagamento.JsonResposta = JsonSerializer.Serialize(
                                response,
                                new JsonSerializerOptions { WriteIndented = true });
                            await _context.SaveChangesAsync();

                            var motivo = charge.PaymentResponse?.Message;
                            // The gateway's payment_response message is shown to the user when
                            // present, and otherwise a generic refusal text.
                            var mensagemFinal = string.IsNullOrWhiteSpace(motivo)
                                ? "Pagamento não autorizado."
                                : motivo;

                            return new PagamentoResultadoDto
                            {
                                Sucesso = false,
                                Gateway = pagamento.Gateway,
                                GatewayOrderId = pagamento.GatewayOrderId,
                                FormaPagamento = pagamento.FormaPagamento,
                                Status = pagamento.Status,
                                Mensagem = mensagemFinal
                            };
                        }
                    }
                }

                // The first charge whose payment method type is PIX, matched case-insensitively.
                // It is the fallback source for QR data when the order has no top-level QR codes.
                var pixCharge = response.Charges
                    .FirstOrDefault(x => string.Equals(x.PaymentMethod?.Type, "PIX", StringComparison.OrdinalIgnoreCase));

                // The top-level QrCodes list wins over the PIX charge's own QR code. For a credit
                // card order both are usually absent, and the PIX fields stay unset.
                var qrCode = response.QrCodes.FirstOrDefault() ?? pixCharge?.QrCode;
                if (qrCode != null)
                {
                    pagamento.PixQrCodeId = qrCode.Id;
                    pagamento.PixCopiaCola = qrCode.Text;
                    pagamento.PixExpiraEm = qrCode.ExpirationDate;
                }

                // Links come from the chosen QR code when it has any, and otherwise from the PIX
                // charge. When qrCode is null the lifted comparison is false, so the charge links
                // are used.
                var qrLinks = qrCode?.Links.Count > 0 ? qrCode.Links : pixCharge?.Links;
                var qrCodePng = qrLinks?.FirstOrDefault(x =>
                    x.Rel.Equals("QRCODE.PNG", StringComparison.OrdinalIgnoreCase));

                // The PNG href is stored rather than the image bytes. ObterQrCodeAsync downloads
                // it on demand.
                if (qrCodePng != null)
                    pagamento.PixQrCodePng = qrCodePng.Href;

                var qrCodeBase64 = qrLinks?.FirstOrDefault(x =>
                    x.Rel.Equals("QRCODE.BASE64", StringComparison.OrdinalIgnoreCase));

                if (qrCodeBase64 != null)
                    pagamento.PixQrCodeBase64 = qrCodeBase64.Href;

                // The link with rel PAY becomes CheckoutUrl, or null when the response has none.
                var checkoutLink = response.Links.FirstOrDefault(x =>
                    x.Rel.Equals("PAY", StringComparison.OrdinalIgnoreCase));

                pagamento.CheckoutUrl = checkoutLink?.Href;
                // Unlike the declined branch, the full response is stored here without
                // indentation.
                pagamento.JsonResposta = JsonSerializer.Serialize(response);

                await _context.SaveChangesAsync();

                return new PagamentoResultadoDto
                {
                    Sucesso = true,
                    Gateway = pagamento.Gateway,
                    GatewayOrderId = pagamento.GatewayOrderId,
                    CheckoutUrl = pagamento.CheckoutUrl,
                    PixCopiaCola = pagamento.PixCopiaCola,
                    PixQrCodeBase64 = pagamento.PixQrCodeBase64,
                    PixQrCodePng = pagamento.PixQrCodePng,
                    FormaPagamento = pagamento.FormaPagamento,
                    Status = pagamento.Status,
                    Mensagem = "Pagamento iniciado com sucesso."
                };
            }
            catch (Exception ex)
            {
                // The gateway is reported as PagBank even if the failure happened before the bank
                // was resolved or during split lookup.
                return new PagamentoResultadoDto
                {
                    Sucesso = false,
                    Gateway = "PagBank",
                    FormaPagamento = formaPagamento,
                    Mensagem = ex.Message
                };
            }
        }

        /// <summary>
        /// ASAAS flow. It reuses a pending row for the same payment method when one exists and
        /// refuses conflicting pending charges. Credit card goes either to a hosted checkout (no
        /// card number given) or to a direct charge; PIX returns the payload and encoded image. The
        /// pagamento variable is declared outside the try so the catch can mark a row already
        /// obtained as Erro.
        /// </summary>
        private async Task<PagamentoResultadoDto> CriarPagamentoAsaasAsync(RespostaPedido resposta, FormaPagamento formaPagamento, string cardHolderName, string cardHolderTaxId, string asaasCardNumber, string asaasCardExpiryMonth, string asaasCardExpiryYear, string asaasCardCcv, string remoteIp, PaymentSplitConfiguration? split)
        {
            Pagamento? pagamento = null;
            // A credit card request with a blank card number selects the hosted checkout, so no
            // card data or address checks apply.
            var usaCheckout = formaPagamento == FormaPagamento.CartaoCredito && string.IsNullOrWhiteSpace(asaasCardNumber);

            try
            {
                // Only PIX and credit card are handled. Debit and any other method get a failure
                // before the database is touched.
                if (formaPagamento != FormaPagamento.Pix
                    && formaPagamento != FormaPagamento.CartaoCredito)
                {
                    return new PagamentoResultadoDto
                    {
                        Sucesso = false,
                        Gateway = "ASAAS",
                        FormaPagamento = formaPagamento,
                        Mensagem = "Esta forma de pagamento ainda não está disponível no ASAAS."
                    };
                }

                var pedido = await _context.Pedidos.Include(x => x.Cliente).Include(x => x.EnderecoCliente).FirstAsync(x => x.Id == resposta.PedidoId);
                var cliente = pedido.Cliente;
                // Non-digit characters are removed from every card and CPF input. For example,
                // "4111 1111-1111 1111" becomes 16 digits and "12/" becomes "12". Null inputs
                // become empty strings, which then fail the length checks.
                var cardNumber = new string((asaasCardNumber ?? string.Empty).Where(char.IsDigit).ToArray());
                var expiryMonth = new string((asaasCardExpiryMonth ?? string.Empty).Where(char.IsDigit).ToArray());
                var expiryYear = new string((asaasCardExpiryYear ?? string.Empty).Where(char.IsDigit).ToArray());
                var ccv = new string((asaasCardCcv ?? string.Empty).Where(char.IsDigit).ToArray());
                var holderCpf = new string((cardHolderTaxId ?? string.Empty).Where(char.IsDigit).ToArray());

                // Direct card limits: 13 to 19 card digits, a 2-digit month, a year of 2 to 4
                // digits, a CCV of 3 or 4 digits, a non-blank holder name, and an 11-digit CPF
                // that passes CpfValidator.
                if (formaPagamento == FormaPagamento.CartaoCredito && !usaCheckout
                    && (cardNumber.Length < 13 || cardNumber.Length > 19
                        || expiryMonth.Length != 2
                        || expiryYear.Length is < 2 or > 4
                        || ccv.Length is < 3 or > 4
                        || string.IsNullOrWhiteSpace(cardHolderName)
                        || holderCpf.Length != 11
                        || !CpfValidator.IsValid(holderCpf)))
                {
                    return new PagamentoResultadoDto { Sucesso = false, Gateway = "ASAAS", FormaPagamento = formaPagamento, Mensagem = "Confira os dados do cartão e do titular." };
                }

                // The direct card charge also needs CEP, number, e-mail and WhatsApp from the
                // order's address and customer. The hosted checkout does not.
                if (formaPagamento == FormaPagamento.CartaoCredito && !usaCheckout
                    && (string.IsNullOrWhiteSpace(pedido.EnderecoCliente.CEP)
                        || string.IsNullOrWhiteSpace(pedido.EnderecoCliente.Numero)
                        || string.IsNullOrWhiteSpace(cliente.Email)
                        || string.IsNullOrWhiteSpace(cliente.WhatsApp)))
                {
                    return new PagamentoResultadoDto { Sucesso = false, Gateway = "ASAAS", FormaPagamento = formaPagamento, Mensagem = "Complete o endereço, e-mail e telefone do cadastro antes de pagar com cartão." };
                }

                // Any payment already marked Pago for this response blocks a new charge, whatever
                // its gateway or method.
                var jaFoiPago = await _context.Pagamentos.AnyAsync(x => x.RespostaPedidoId == resposta.Id && x.Status == PagamentoStatus.Pago);
                if (jaFoiPago)
                {
                    return new PagamentoResultadoDto { Sucesso = false, Gateway = "ASAAS", FormaPagamento = formaPagamento, Status = PagamentoStatus.Pago, Mensagem = "O pagamento deste pedido já foi confirmado." };
                }

                // A pending ASAAS charge with a different method blocks this one. For example, a
                // pending PIX stops a credit card attempt until the PIX is paid or its status
                // leaves Pendente.
                var temCobrancaPendente = await _context.Pagamentos.AnyAsync(x => x.RespostaPedidoId == resposta.Id && x.Gateway == "ASAAS" && x.FormaPagamento != formaPagamento && x.Status == PagamentoStatus.Pendente);
                if (temCobrancaPendente)
                {
                    return new PagamentoResultadoDto { Sucesso = false, Gateway = "ASAAS", FormaPagamento = formaPagamento, Mensagem = "Já existe uma cobrança ASAAS pendente para este pedido. Conclua ou aguarde a expiração antes de escolher outra forma de pagamento." };
                }

                // Reuses the newest pending ASAAS row for the same method instead of creating
                // another, so repeated clicks update one Pagamento.
                pagamento = await _context.Pagamentos
                    .Where(x => x.RespostaPedidoId == resposta.Id && x.Gateway == "ASAAS" && x.FormaPagamento == formaPagamento && x.Status == PagamentoStatus.Pendente)
                    .OrderByDescending(x => x.CriadoEm)
                    .FirstOrDefaultAsync();

                // A new row is saved at once so that a failure in the gateway calls below can
                // still be recorded on it by the catch block.
                if (pagamento is null)
                {
                    pagamento = new Pagamento
                    {
                        RespostaPedidoId = resposta.Id,
                        ValorTotal = resposta.ValorTotal,
                        TaxaEntrega = resposta.TaxaEntrega,
                        PercentualMarketplace = 10,
                        ValorMarketplace = resposta.ValorTotal * 0.10m,
                        ValorConveniencia = resposta.ValorTotal * 0.90m,
                        FormaPagamento = formaPagamento,
                        Gateway = "ASAAS"
                    };

                    _context.Pagamentos.Add(pagamento);
                    await _context.SaveChangesAsync();
                }

                if (formaPagamento == FormaPagamento.CartaoCredito)
                {
                    // The earlier flow is detected from the text stored in JsonRequisicao. The
                    // CREDIT_CARD_CHECKOUT marker is written by CriarAuditoriaPagamentoAsaas
                    // below.
                    var usaFatura = pagamento.JsonRequisicao?.Contains("via fatura hospedada", StringComparison.OrdinalIgnoreCase) == true
                        || pagamento.JsonRequisicao?.Contains("CREDIT_CARD_CHECKOUT", StringComparison.OrdinalIgnoreCase) == true;

                    // A reused pending card row whose recorded flow differs from the current
                    // request is refused. A new row has not had JsonRequisicao set in this method,
                    // so it passes.
                    if (pagamento.Status == PagamentoStatus.Pendente && pagamento.JsonRequisicao is not null && usaFatura != usaCheckout)
                    {
                        return new PagamentoResultadoDto { Sucesso = false, Gateway = "ASAAS", FormaPagamento = formaPagamento, Mensagem = "Já existe uma cobrança de cartão ASAAS pendente em outro fluxo. Conclua ou aguarde a expiração antes de trocar o fluxo." };
                    }

                    if (usaCheckout)
                    {
                        // The hosted checkout stays Pendente. The final status arrives later
                        // through ConsultarStatusAsync polling ASAAS with GatewayOrderId.
                        var checkout = await _asaasPaymentService.CriarCheckoutCartaoCreditoAsync(pagamento, cliente, CancellationToken.None, split);
                        pagamento.GatewayOrderId = checkout.PaymentId;
                        pagamento.CheckoutUrl = checkout.InvoiceUrl;
                        pagamento.JsonRequisicao = CriarAuditoriaPagamentoAsaas("CREDIT_CARD_CHECKOUT", split);
                        pagamento.JsonResposta = JsonSerializer.Serialize(new { checkout.PaymentId, checkout.InvoiceUrl });
                        pagamento.Status = PagamentoStatus.Pendente;
                        await _context.SaveChangesAsync();

                        return new PagamentoResultadoDto
                        {
                            Sucesso = true,
                            Gateway = "ASAAS",
                            GatewayOrderId = pagamento.GatewayOrderId,
                            CheckoutUrl = pagamento.CheckoutUrl,
                            FormaPagamento = formaPagamento,
                            Status = pagamento.Status,
                            Mensagem = "Checkout de cartão ASAAS criado."
                        };
                    }

                    // A two-digit year gets a "20" prefix ("27" becomes "2027"), and longer values
                    // pass unchanged. The holder name is trimmed and a null remote IP is sent as
                    // an empty string.
                    var cartao = await _asaasPaymentService.CriarCartaoCreditoDiretoAsync(pagamento, cliente, pedido.EnderecoCliente, cardNumber, expiryMonth, expiryYear.Length == 2 ? "20" + expiryYear : expiryYear, ccv, cardHolderName.Trim(), holderCpf, remoteIp ?? string.Empty, CancellationToken.None, split);
                    pagamento.GatewayOrderId = cartao.PaymentId;
                    // Clears any checkout URL left on a reused row, since the direct flow has no
                    // hosted page.
                    pagamento.CheckoutUrl = null;
                    pagamento.JsonRequisicao = CriarAuditoriaPagamentoAsaas("CREDIT_CARD_DIRECT", split);
                    pagamento.JsonResposta = JsonSerializer.Serialize(new { cartao.PaymentId, cartao.Status });
                    pagamento.Status = PagamentoStatus.Pendente;

                    // CONFIRMED and RECEIVED mean paid; the listed refusal statuses mean Erro; any
                    // other status, such as PENDING, leaves the payment Pendente and still reports
                    // success.
                    var statusCartao = cartao.Status.ToUpperInvariant();
                    if (statusCartao is "CONFIRMED" or "RECEIVED")
                    {
                        pagamento.Status = PagamentoStatus.Pago;
                        pagamento.PagoEm = DateTime.Now;
                        // The order is tracked through the Include query, so this status change is
                        // saved with the payment. A Finalizado order is never moved back.
                        if (pedido.Status != PedidoStatus.Finalizado)
                            pedido.Status = PedidoStatus.EmSeparacao;
                    }
                    else if (statusCartao is "REPROVED_BY_RISK_ANALYSIS" or "REFUSED" or "CANCELED" or "DELETED")
                    {
                        pagamento.Status = PagamentoStatus.Erro;
                    }

                    await _context.SaveChangesAsync();

                    return new PagamentoResultadoDto
                    {
                        Sucesso = pagamento.Status != PagamentoStatus.Erro,
                        Gateway = "ASAAS",
                        GatewayOrderId = pagamento.GatewayOrderId,
                        FormaPagamento = formaPagamento,
                        Status = pagamento.Status,
                        Mensagem = pagamento.Status == PagamentoStatus.Erro ? "O ASAAS não autorizou o pagamento. Confira os dados ou tente outro cartão." : "Pagamento enviado ao ASAAS."
                    };
                }

                var result = await _asaasPaymentService.CriarPixAsync(pagamento, cliente, CancellationToken.None, split);
                pagamento.GatewayOrderId = result.PaymentId;
                pagamento.CheckoutUrl = result.InvoiceUrl;
                pagamento.PixCopiaCola = result.Payload;
                pagamento.PixQrCodeBase64 = result.EncodedImage;
                pagamento.PixExpiraEm = result.ExpirationDate;
                pagamento.JsonRequisicao = "ASAAS PIX; cliente identificado por referência externa; dados sensíveis não armazenados.";
                // The charge and PIX bodies are parsed into JsonDocument so they are embedded as
                // JSON objects, not escaped strings. Invalid JSON throws here, and the catch then
                // marks the row as Erro.
                using var charge = JsonDocument.Parse(result.ChargeJson);
                using var pix = JsonDocument.Parse(result.PixJson);
                pagamento.JsonResposta = JsonSerializer.Serialize(new
                {
                    charge = charge.RootElement,
                    pix = pix.RootElement
                });
                await _context.SaveChangesAsync();

                return new PagamentoResultadoDto
                {
                    Sucesso = true,
                    Gateway = "ASAAS",
                    GatewayOrderId = pagamento.GatewayOrderId,
                    CheckoutUrl = pagamento.CheckoutUrl,
                    PixCopiaCola = pagamento.PixCopiaCola,
                    PixQrCodeBase64 = pagamento.PixQrCodeBase64,
                    FormaPagamento = formaPagamento,
                    Status = pagamento.Status,
                    Mensagem = "PIX ASAAS criado no Sandbox."
                };
            }
            catch (Exception ex)
            {
                // Only a row obtained or created in this call is marked Erro, with the exception
                // text stored as its response. Failures before that point leave the database
                // untouched.
                if (pagamento is not null)
                {
                    pagamento.Status = PagamentoStatus.Erro;
                    pagamento.JsonResposta = ex.Message;
                    await _context.SaveChangesAsync();
                }

                return new PagamentoResultadoDto
                {
                    Sucesso = false,
                    Gateway = "ASAAS",
                    FormaPagamento = formaPagamento,
                    Mensagem = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns the PNG bytes of the latest payment's PIX QR code for PagBank responses. It
        /// returns null when the response, payment or PNG link is missing, or when the download
        /// fails for any reason.
        /// </summary>
        public async Task<byte[]?> ObterQrCodeAsync(int respostaPedidoId)
        {
            var resposta = await _context.RespostasPedidos
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == respostaPedidoId);

            if (resposta == null || resposta.CodigoDoBanco != (int)BancoTipo.PagBank)
                return null;

            // The latest payment is taken by highest Id, which matches the row CriarPagamentoAsync
            // saves last for the response.
            var pagamento = await _context.Pagamentos
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(x => x.RespostaPedidoId == respostaPedidoId);

            if (pagamento == null || string.IsNullOrWhiteSpace(pagamento.PixQrCodePng))
                return null;

            try
            {
                using var http = new HttpClient();
                return await http.GetByteArrayAsync(pagamento.PixQrCodePng);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports the local status of the latest payment for a response, refreshing it first from
        /// ASAAS when that payment has a gateway id. PagBank rows are returned as stored.
        /// </summary>
        public async Task<PagamentoStatusDto> ConsultarStatusAsync(int respostaPedidoId)
        {
            var pagamento = await _context.Pagamentos.OrderByDescending(x => x.Id).FirstOrDefaultAsync(x => x.RespostaPedidoId == respostaPedidoId);

            if (pagamento == null)
            {
                return new PagamentoStatusDto
                {
                    Sucesso = false,
                    StatusId = 0,
                    Status = "NaoEncontrado",
                    Mensagem = "Pagamento não encontrado."
                };
            }

            if (pagamento.Gateway == "ASAAS" && !string.IsNullOrWhiteSpace(pagamento.GatewayOrderId))
            {
                try
                {
                    var (status, json) = await _asaasPaymentService.ConsultarPagamentoAsync(pagamento.GatewayOrderId);
                    // ASAAS statuses are compared in upper case and mapped to local ones. An
                    // unknown value keeps the current status instead of overwriting it.
                    pagamento.Status = status.ToUpperInvariant() switch
                    {
                        "CONFIRMED" or "RECEIVED" => PagamentoStatus.Pago,
                        "OVERDUE" or "DELETED" => PagamentoStatus.Expirado,
                        "REFUNDED" or "REFUND_IN_PROGRESS" => PagamentoStatus.Estornado,
                        "CANCELED" => PagamentoStatus.Cancelado,
                        "REFUSED" or "REPROVED_BY_RISK_ANALYSIS" => PagamentoStatus.Erro,
                        "PENDING" or "AWAITING_RISK_ANALYSIS" => PagamentoStatus.Pendente,
                        _ => pagamento.Status
                    };
                    pagamento.JsonResposta = json;
                    // PagoEm is set only the first time the payment is seen as paid, so repeated
                    // polling does not move the timestamp.
                    if (pagamento.Status == PagamentoStatus.Pago && pagamento.PagoEm is null)
                        pagamento.PagoEm = DateTime.Now;

                    // Payment confirmation moves the order to EmSeparacao, unless it is already
                    // Finalizado, as in the direct card path.
                    if (pagamento.Status == PagamentoStatus.Pago)
                    {
                        var resposta = await _context.RespostasPedidos.Include(x => x.Pedido).FirstAsync(x => x.Id == respostaPedidoId);
                        if (resposta.Pedido.Status != PedidoStatus.Finalizado)
                            resposta.Pedido.Status = PedidoStatus.EmSeparacao;
                    }

                    await _context.SaveChangesAsync();
                }
                catch
                {
                    // Mantém o último status local quando a consulta online não estiver disponível.
                }
            }

            // Sucesso is true whenever a payment row exists, even when the ASAAS refresh failed.
            // StatusId is the numeric enum value and Status is its name.
            return new PagamentoStatusDto
            {
                Sucesso = true,
                StatusId = (int)pagamento.Status,
                Status = pagamento.Status.ToString(),
                GatewayOrderId = pagamento.GatewayOrderId,
                Mensagem = "OK"
            };
        }

        /// <summary>
        /// Collects order, customer and address data for a PagBank response, returning null for
        /// unknown or non-PagBank responses. The query is no-tracking, so the result is read-only.
        /// </summary>
        public async Task<Pagamento3dsDadosDto?> ObterDados3dsAsync(int respostaPedidoId)
        {
            var resposta = await _context.RespostasPedidos
                .AsNoTracking()
                .Include(x => x.Pedido)
                .ThenInclude(x => x.Cliente)
                .Include(x => x.Pedido)
                .ThenInclude(x => x.EnderecoCliente)
                .FirstOrDefaultAsync(x => x.Id == respostaPedidoId);

            if (resposta == null)
                return null;

            if (resposta.CodigoDoBanco != (int)BancoTipo.PagBank)
                return null;

            var pedido = resposta.Pedido;
            var cliente = pedido.Cliente;
            var endereco = pedido.EnderecoCliente;

            return new Pagamento3dsDadosDto
            {
                RespostaPedidoId = resposta.Id,
                PedidoId = pedido.Id,
                Valor = resposta.ValorTotal,
                Nome = cliente.Nome,
                Sobrenome = cliente.Sobrenome,
                CPF = cliente.CPF,
                Email = cliente.Email,
                WhatsApp = cliente.WhatsApp,
                Rua = endereco.Rua,
                Numero = endereco.Numero,
                Complemento = endereco.Complemento,
                Bairro = endereco.Bairro,
                Cidade = endereco.Cidade,
                Estado = endereco.Estado,
                CEP = endereco.CEP
            };
        }

        /// <summary>
        /// True only when the response exists and uses the PagBank bank code.
        /// </summary>
        public Task<bool> RespostaUsaPagBankAsync(int respostaPedidoId)
        {
            return _context.RespostasPedidos
                .AsNoTracking()
                .AnyAsync(x => x.Id == respostaPedidoId && x.CodigoDoBanco == (int)BancoTipo.PagBank);
        }

        /// <summary>
        /// Matches a stored gateway order id to its response's bank. An id that is not stored, or
        /// that belongs to an ASAAS response, gives false.
        /// </summary>
        public Task<bool> PagamentoOrderUsaPagBankAsync(string orderId)
        {
            return _context.Pagamentos
                .AsNoTracking()
                .AnyAsync(x => x.GatewayOrderId == orderId && x.RespostaPedido.CodigoDoBanco == (int)BancoTipo.PagBank);
        }

        /// <summary>
        /// Resolves the split for the response's company and bank. It returns (config, null) when
        /// the split is enabled and valid, (null, null) when there is no participation or it is set
        /// to NAO, and (null, message) for any configuration problem. The caller treats a message
        /// as blocking.
        /// </summary>
        private async Task<(PaymentSplitConfiguration? split, string? error)> ObterConfiguracaoSplitAsync(RespostaPedido resposta)
        {
            var participacoes = await _context.EmpresasParticipacao
                .AsNoTracking()
                .Where(x => x.IdDaEmpresa == resposta.EmpresaId
                    && x.CodigoDoBanco == resposta.CodigoDoBanco)
                .ToListAsync();

            if (participacoes.Count == 0)
                return (null, null);

            // Duplicate participations for one company and bank are refused instead of picking one
            // arbitrarily.
            if (participacoes.Count > 1)
            {
                return (
                    null,
                    "Há mais de uma participação cadastrada para esta empresa e banco. Revise o menu Participações antes de receber pagamentos."
                );
            }

            var participacao = participacoes[0];

            // Split values are compared case-insensitively. Anything other than SIM or NAO counts
            // as invalid configuration.
            if (string.Equals(participacao.Split, "NAO", StringComparison.OrdinalIgnoreCase))
                return (null, null);

            if (!string.Equals(participacao.Split, "SIM", StringComparison.OrdinalIgnoreCase))
            {
                return (
                    null,
                    "A configuração de Split desta empresa está inválida."
                );
            }

            var empresaBancos = await _context.EmpresasBancos
                .AsNoTracking()
                .Where(x => x.CodigoDaEmpresa == resposta.EmpresaId
                    && x.CodigoDoBanco == resposta.CodigoDoBanco)
                .ToListAsync();

            // One bank row is used as is. With several rows, the only one that has a non-blank
            // AccountID wins. For example, two rows where one AccountID is blank select the other;
            // two filled rows select none.
            var empresaBanco = empresaBancos.Count == 1
                ? empresaBancos[0]
                : empresaBancos.Where(x => !string.IsNullOrWhiteSpace(x.AccountID)).ToList() is { Count: 1 } comAccountId
                    ? comAccountId[0]
                    : null;

            if (empresaBanco is null || string.IsNullOrWhiteSpace(empresaBanco.AccountID))
            {
                return (
                    null,
                    "O Account ID da Conveniência para este banco não está cadastrado em Meus Bancos."
                );
            }

            // PagBank also needs the platform's own primary account id configured, and it must
            // differ from the company's receiver account, compared trimmed and case-insensitively.
            if (resposta.CodigoDoBanco == (int)BancoTipo.PagBank)
            {
                var primaryAccountId = _pagBankOptions.PrimaryAccountId?.Trim();

                if (string.IsNullOrWhiteSpace(primaryAccountId))
                {
                    return (
                        null,
                        "Configure PagBank:PrimaryAccountId com o Account ID da conta principal do PagBank para habilitar o split."
                    );
                }

                if (string.Equals(primaryAccountId, empresaBanco.AccountID.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return (
                        null,
                        "O Account ID da Conveniência deve ser diferente do Account ID principal do PagBank."
                    );
                }
            }

            // The participation type is normalized to the exact strings "ValorFixo" or
            // "Percentual". CriarAuditoriaPagamentoAsaas compares against these exact values, and
            // an unknown type becomes empty and is rejected.
            var tipo = string.Equals(participacao.TipoParticipacao, "ValorFixo", StringComparison.OrdinalIgnoreCase)
                ? "ValorFixo"
                : string.Equals(participacao.TipoParticipacao, "Percentual", StringComparison.OrdinalIgnoreCase)
                    ? "Percentual"
                    : string.Empty;

            if (tipo == "ValorFixo")
            {
                // A fixed amount must lie in (0, total]. PagBank also requires it to be below the
                // total. For a total of 100, a fixed 100 passes for ASAAS but is refused for
                // PagBank.
                if (participacao.ValorFixo <= 0 || participacao.ValorFixo > resposta.ValorTotal)
                {
                    return (
                        null,
                        "O Valor Fixo do Split deve ser maior que zero e não pode superar o total do pedido."
                    );
                }

                if (resposta.CodigoDoBanco == (int)BancoTipo.PagBank && participacao.ValorFixo >= resposta.ValorTotal)
                {
                    return (
                        null,
                        "No PagBank, o Valor Fixo precisa deixar um valor maior que zero também para a conta principal."
                    );
                }
            }
            else if (tipo == "Percentual")
            {
                // A percentage must lie in (0, 100]. PagBank also excludes 100 so the primary
                // account keeps a share.
                if (participacao.ValorPercentual <= 0 || participacao.ValorPercentual > 100)
                {
                    return (
                        null,
                        "O Valor Percentual do Split deve ser maior que zero e não pode superar 100%."
                    );
                }

                if (resposta.CodigoDoBanco == (int)BancoTipo.PagBank && participacao.ValorPercentual >= 100)
                {
                    return (
                        null,
                        "No PagBank, o percentual precisa deixar uma parte maior que zero também para a conta principal."
                    );
                }
            }
            else
            {
                return (
                    null,
                    "O Tipo da Participação deve ser Valor Fixo ou Percentual."
                );
            }

            // Both amounts are passed on whatever the type, and the receiver account id is
            // trimmed. Consumers decide by TipoParticipacao which amount applies.
            return (
                new PaymentSplitConfiguration(
                    empresaBanco.AccountID.Trim(),
                    tipo,
                    participacao.ValorFixo,
                    participacao.ValorPercentual),
                null
            );
        }

        /// <summary>
        /// Builds the JSON stored as JsonRequisicao for ASAAS card flows. It records the flow name
        /// and the split settings, with a flag set to false for stored sensitive data. Only the
        /// amount that matches the participation type is written, and the other is null.
        /// </summary>
        private static string CriarAuditoriaPagamentoAsaas(string fluxo, PaymentSplitConfiguration? split)
        {
            return JsonSerializer.Serialize(new
            {
                gateway = "ASAAS",
                fluxo,
                dadosSensiveisArmazenados = false,
                splitHabilitado = split is not null,
                split = split is null ? null : new
                {
                    receiverAccountId = split.ReceiverAccountId,
                    tipoParticipacao = split.TipoParticipacao,
                    valorFixo = split.TipoParticipacao == "ValorFixo" ? split.ValorFixo : (decimal?)null,
                    percentualFixo = split.TipoParticipacao == "Percentual" ? split.ValorPercentual : (decimal?)null
                }
            });
        }
    }
}
