/*
 * Carries the outcome of starting a payment: a success flag, gateway name and order id, checkout
 * URL and Pix copy-paste and QR code fields. Every gateway-specific field is nullable, as is
 * Status, so readers must check them before use.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.DTOs;

public class PagamentoResultadoDto
{
    public bool Sucesso { get; set; }
    public string Gateway { get; set; } = string.Empty;
    public string? GatewayOrderId { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? PixCopiaCola { get; set; }
    public string? PixQrCodeBase64 { get; set; }
    public string? PixQrCodePng { get; set; }
    public FormaPagamento FormaPagamento { get; set; }
    public PagamentoStatus? Status { get; set; }
    public string Mensagem { get; set; } = string.Empty;
}
