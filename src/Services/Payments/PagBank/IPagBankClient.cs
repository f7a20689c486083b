/*
 * Client contract with typed GET and POST calls, a GET returning raw text, and a POST with no
 * request body.
 */
namespace CalsaLor.Services.Payments.PagBank;

public interface IPagBankClient
{
    Task<T> GetAsync<T>(string endpoint);

    Task<string> GetStringAsync(string endpoint);

    Task<TResponse> PostAsync<TRequest, TResponse>(
        string endpoint,
        TRequest request);

    Task<TResponse> PostAsync<TResponse>(
        string endpoint);
}
