/*
 * Stores an order placed by a client for one address, starting as Aberto; EmpresaEscolhidaId and
 * FormaRecebimento are nullable and empty on a new order.
 */
using CalsaLor.API.Enums;

namespace CalsaLor.API.Entities;

public class Pedido
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public Cliente Cliente { get; set; } = null!;
    public int EnderecoClienteId { get; set; }
    public EnderecoCliente EnderecoCliente { get; set; } = null!;
    public string? Observacoes { get; set; }
    public PedidoStatus Status { get; set; } = PedidoStatus.Aberto;
    public DateTime CriadoEm { get; set; } = DateTime.Now;
    /// <summary>
    /// Uses its own DateTime.Now call, 30 minutes after construction: an object built at 14:00 gets
    /// 14:30, and it can differ from CriadoEm by the time between the two initializers.
    /// </summary>
    public DateTime ExpiraEm { get; set; } = DateTime.Now.AddMinutes(30);
    public int? EmpresaEscolhidaId { get; set; }
    public Empresa? EmpresaEscolhida { get; set; }
    public FormaRecebimento? FormaRecebimento { get; set; }
}
