using System.Security.Claims;

namespace CalsaLor.API.Helpers;

public static class UsuarioHelper
{
    /// <summary>
    /// Whether the login token is this customer's own: it carries the customer's id as its name identifier.
    /// </summary>
    public static bool EhOCliente(this ClaimsPrincipal usuario, int clienteId) =>
        usuario.FindFirstValue(ClaimTypes.NameIdentifier) == clienteId.ToString();
}
