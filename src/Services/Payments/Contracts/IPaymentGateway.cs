/*
 * Gateway contract: a name plus one async call taking payment, customer, method, encrypted card
 * data and installments, and returning a result.
 */
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Enums;

namespace CalsaLor.Services.Payments.Contracts;

public interface IPaymentGateway
{
    string GatewayName { get; }

    Task<PagamentoResultadoDto> ProcessarPagamentoAsync(
        Pagamento pagamento,
        Cliente cliente,
        FormaPagamento formaPagamento,
        string encryptedCard,
        string securityCode,
        int installments);
}
