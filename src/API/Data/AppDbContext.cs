/*
 * Defines the Entity Framework Core context: one DbSet per entity, a convention that maps every
 * DateTime and DateTime? property to a column type without time zone, and explicit keys for the
 * two entities whose key is named Codigo.
 */
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Entities;

namespace CalsaLor.API.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// Hands the configured options, such as provider and connection, to the base DbContext.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set goes through Set&lt;T&gt;(), which EF Core caches per context, so no backing field
    /// or null-forgiving initializer is needed.
    /// </summary>
    public DbSet<Cliente> Clientes => Set<Cliente>();
    public DbSet<EnderecoCliente> EnderecosClientes => Set<EnderecoCliente>();
    public DbSet<Pedido> Pedidos => Set<Pedido>();
    public DbSet<PedidoItem> PedidosItens => Set<PedidoItem>();
    public DbSet<RespostaPedido> RespostasPedidos => Set<RespostaPedido>();
    public DbSet<RespostaPedidoItem> RespostasPedidosItens => Set<RespostaPedidoItem>();
    public DbSet<Entrega> Entregas => Set<Entrega>();
    public DbSet<Pagamento> Pagamentos => Set<Pagamento>();
    public DbSet<Empresa> Empresas => Set<Empresa>();
    public DbSet<EmpresaBanco> EmpresasBancos => Set<EmpresaBanco>();
    public DbSet<EmpresaParticipacao> EmpresasParticipacao => Set<EmpresaParticipacao>();
    public DbSet<EmpresaProduto> EmpresasProdutos => Set<EmpresaProduto>();
    public DbSet<EmpresaMensagem> EmpresasMensagens => Set<EmpresaMensagem>();
    public DbSet<Produto> Produtos => Set<Produto>();
    public DbSet<CategoriaProduto> CategoriasProdutos => Set<CategoriaProduto>();
    public DbSet<DistanciaEnderecoEmpresa> DistanciasEnderecosEmpresas => Set<DistanciaEnderecoEmpresa>();
    public DbSet<RecuperacaoSenha> RecuperacoesSenha => Set<RecuperacaoSenha>();
    public DbSet<DicaSistema> DicasSistema => Set<DicaSistema>();
    public DbSet<Whats> Whats => Set<Whats>();

    /// <summary>
    /// The code stores local server time (DateTime.Now), so dates are kept without time zone.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
        configurationBuilder.Properties<DateTime?>().HaveColumnType("timestamp without time zone");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // EF Core finds keys only by the Id or type-name-plus-Id convention, so without these
        // calls EmpresaBanco and EmpresaMensagem would have no key and building the model would
        // fail.
        modelBuilder.Entity<EmpresaBanco>().HasKey(x => x.Codigo);
        modelBuilder.Entity<EmpresaMensagem>().HasKey(x => x.Codigo);
    }
}
