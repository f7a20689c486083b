/*
 * Exposes payment endpoints keyed by a RespostaPedido id: starting a payment, serving its QR code
 * image, checking status and fetching 3DS data. PagamentoService owns the payment records and
 * reports whether a given order or response uses PagBank. PagBankOrderService is called directly
 * only after that check passes, or when no response id is supplied at all. Endpoints limited to
 * PagBank answer 501 for any other flow.
 */
using Microsoft.AspNetCore.Mvc;
using CalsaLor.API.DTOs;
using CalsaLor.API.Services;
using CalsaLor.Services.Payments.PagBank.Services;
using CalsaLor.Api.DTOs;
using CalsaLor.Api.Services;
using CalsaLor.Services.Payments.PagBank.Contracts.Responses;

namespace CalsaLor.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PagamentosController : ControllerBase
{
    private readonly PagamentoService _pagamentoService;
    private readonly PagBankOrderService _pagBankOrderService;
    private readonly PagamentoWebhookService _webhookService;

    public PagamentosController(
        PagamentoService pagamentoService,
        PagBankOrderService pagBankOrderService,
        PagamentoWebhookService webhookService)
    {
        _pagamentoService = pagamentoService;
        _pagBankOrderService = pagBankOrderService;
        _webhookService = webhookService;
    }

    /// <summary>
    /// Forwards the card fields from the DTO unchanged: the encrypted card with its 3DS
    /// authentication id, the fields prefixed Asaas, and the caller's remote IP. The IP is null
    /// when the connection exposes no address.
    /// </summary>
    [HttpPost("iniciar")]
    public async Task<IActionResult> Iniciar(IniciarPagamentoDto dto)
    {
        var resultado = await _pagamentoService.CriarPagamentoAsync(
            dto.RespostaPedidoId,
            dto.FormaPagamento,
            dto.EncryptedCard,
            dto.SecurityCode,
            dto.Installments,
            dto.AuthenticationId,
            dto.CardHolderName,
            dto.CardHolderTaxId,
            dto.AsaasCardNumber,
            dto.AsaasCardExpiryMonth,
            dto.AsaasCardExpiryYear,
            dto.AsaasCardCcv,
            HttpContext.Connection.RemoteIpAddress?.ToString());

        return Ok(resultado);
    }

    [HttpGet("qrcode/{respostaPedidoId}")]
    public async Task<IActionResult> QrCode(int respostaPedidoId)
    {
        // A null result means there is no image for this response and maps to 404; otherwise the
        // bytes are returned as PNG.
        var imagem = await _pagamentoService.ObterQrCodeAsync(respostaPedidoId);

        if (imagem == null)
        {
            return NotFound();
        }

        return File(imagem, "image/png");
    }

    [HttpGet("status/{respostaPedidoId}")]
    public async Task<IActionResult> Status(int respostaPedidoId)
    {
        var resultado = await _pagamentoService.ConsultarStatusAsync(respostaPedidoId);

        return Ok(resultado);
    }

    /// <summary>
    /// Looks up a provider order by its order id. Non-PagBank orders get 501, and a null lookup
    /// result gets 404.
    /// </summary>
    [HttpGet("teste-order/{orderId}")]
    public async Task<IActionResult> TesteOrder(string orderId)
    {
        var usaPagBank = await _pagamentoService.PagamentoOrderUsaPagBankAsync(orderId);

        if (!usaPagBank)
        {
            return StatusCode(501, new { sucesso = false, mensagem = "Consulta disponível somente para pedidos PagBank nesta etapa." });
        }

        var consulta = await _pagBankOrderService.ConsultarOrderAsync(orderId);

        if (consulta == null)
        {
            return NotFound();
        }

        return Ok(consulta);
    }

    /// <summary>
    /// Two routes share this action. Without an id the PagBank public key is returned
    /// unconditionally; with an id, only when that response uses PagBank.
    /// </summary>
    [HttpGet("public-key")]
    [HttpGet("public-key/{respostaPedidoId:int}")]
    public async Task<IActionResult> PublicKey(int? respostaPedidoId = null)
    {
        if (respostaPedidoId.HasValue && !await _pagamentoService.RespostaUsaPagBankAsync(respostaPedidoId.Value))
        {
            return StatusCode(501, new { sucesso = false, mensagem = "Chave pública disponível somente no fluxo PagBank nesta etapa." });
        }

        var resultado = await _pagBankOrderService.ObterPublicKeyAsync();
        return Ok(resultado);
    }

    [HttpPost("3ds/session")]
    [HttpPost("3ds/session/{respostaPedidoId:int}")]
    public async Task<IActionResult> CriarSessao3ds(int? respostaPedidoId = null)
    {
        if (respostaPedidoId.HasValue && !await _pagamentoService.RespostaUsaPagBankAsync(respostaPedidoId.Value))
        {
            return StatusCode(501, new { sucesso = false, mensagem = "Autenticação disponível somente no fluxo PagBank nesta etapa." });
        }

        // Any exception from the session call becomes a 400 carrying the exception message, and a
        // missing or blank session token is also reported as 400.
        try
        {
            var sessao = await _pagBankOrderService.CriarSessao3dsAsync();

            if (sessao == null || string.IsNullOrWhiteSpace(sessao.Session))
            {
                return BadRequest(new { sucesso = false, mensagem = "O PagBank não retornou a sessão 3DS." });
            }

            return Ok(new { sucesso = true, session = sessao.Session });
        }
        catch (Exception ex)
        {
            return BadRequest(new { sucesso = false, mensagem = ex.Message });
        }
    }

    /// <summary>
    /// Returns whatever ObterDados3dsAsync builds, and reports null as the response not being
    /// found.
    /// </summary>
    [HttpGet("3ds/dados/{respostaPedidoId}")]
    public async Task<IActionResult> ObterDados3ds(int respostaPedidoId)
    {
        var resultado = await _pagamentoService.ObterDados3dsAsync(respostaPedidoId);

        if (resultado == null)
        {
            return NotFound(new { sucesso = false, mensagem = "Resposta do pedido não encontrada." });
        }

        return Ok(resultado);
    }
}
