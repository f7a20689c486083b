/*
 * Carries a receiver account ID, TipoParticipacao, and fixed and percentage values as one record.
 */
namespace CalsaLor.Services.Payments;

/// <summary>
/// Being a record, two instances are equal when all four values match.
/// </summary>
public sealed record PaymentSplitConfiguration(
    string ReceiverAccountId,
    string TipoParticipacao,
    decimal ValorFixo,
    decimal ValorPercentual);
