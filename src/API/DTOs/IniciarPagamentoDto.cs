/*
 * Carries a request to start payment for a RespostaPedido with a FormaPagamento; the card,
 * authentication, cardholder and Asaas-prefixed card fields are all nullable. It declares
 * namespace CalsaLor.Api.DTOs, which C# treats as distinct from CalsaLor.API.DTOs.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.Api.DTOs;

public class IniciarPagamentoDto
{
    public int RespostaPedidoId { get; set; }
    public FormaPagamento FormaPagamento { get; set; }
    public string? EncryptedCard { get; set; }
    public string? SecurityCode { get; set; }
    public int Installments { get; set; }
    public string? AuthenticationId { get; set; }
    public string? CardHolderName { get; set; }
    public string? CardHolderTaxId { get; set; }
    public string? AsaasCardNumber { get; set; }
    public string? AsaasCardExpiryMonth { get; set; }
    public string? AsaasCardExpiryYear { get; set; }
    public string? AsaasCardCcv { get; set; }
}
