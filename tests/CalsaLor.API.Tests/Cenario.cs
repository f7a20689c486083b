/*
 * Builds test data the way the app does. Each Cenario owns an HttpClient on the test server.
 * Registering a customer puts that customer's bearer token on it, and later helpers post products,
 * orders, bank accounts, answers and payments with that token. Rows that no route creates are
 * inserted through ApiFactory.NoBancoAsync, whose save gives them their ids before the tests use
 * them. The helpers build on one another: CriarPedidoAsync registers a customer, an address and a
 * product before the order, and PedidoRespondidoAsync then adds a store, its bank account and the
 * store's answer. Every response goes through JsonAsync, so any failed step stops the test and
 * shows the status and body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CalsaLor.API.Entities;
using CalsaLor.API.Enums;

namespace CalsaLor.API.Tests;

/// <summary>
/// Sets up customers, addresses, orders and answers through the API's routes, as the app does;
/// stores and categories, which no route creates, go straight into the database.
/// </summary>
public class Cenario
{
    /// <summary>
    /// The tests show the API accepting this CPF and storing it as digits only. Many customers
    /// share it, since NovoCliente uses it by default and every registration succeeds.
    /// </summary>
    public const string CpfValido = "529.982.247-25";
    /// <summary>
    /// Every customer from NovoCliente gets this password, so the tests can log in with it after
    /// registering.
    /// </summary>
    public const string Senha = "segredo123";

    public Cenario(ApiFactory api)
    {
        Api = api;
        // Each Cenario has its own client, so a token set on it never reaches another Cenario's
        // requests.
        Http = api.CreateClient();
    }

    public ApiFactory Api { get; }
    public HttpClient Http { get; }

    /// <summary>
    /// Passing another cpf lets a test check the refusal. The Guid in the email keeps each
    /// registration apart, since the API refuses an email already taken whatever its case.
    /// </summary>
    public static object NovoCliente(string? cpf = CpfValido) => new
    {
        nome = "Ana",
        sobrenome = "Souza",
        cpf,
        whatsApp = "(11) 98888-7777",
        email = $"ana.{Guid.NewGuid():N}@exemplo.test",
        senha = Senha,
        aceitouTermosUso = true,
        aceitouPoliticaPrivacidade = true
    };

    public static object NovoEndereco(int clienteId, string rua = "Rua Augusta", string cidade = "São Paulo") => new
    {
        clienteId,
        nome = "Casa",
        rua,
        numero = "100",
        bairro = "Consolação",
        cidade,
        estado = "SP",
        cep = "01304-000"
    };

    /// <summary>
    /// The new customer's token goes with every later request, as the app sends its own.
    /// </summary>
    public async Task<(int Id, string Email)> CadastrarClienteAsync()
    {
        var json = await (await Http.PostAsJsonAsync("api/Clientes/cadastrar", NovoCliente())).JsonAsync();
        // Setting the default header means the scenario acts as the customer registered most
        // recently. A later CadastrarClienteAsync, including one inside CriarPedidoAsync, switches
        // the identity for every call after it.
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", json.GetProperty("token").GetString());
        return (json.GetProperty("clienteId").GetInt32(), json.GetProperty("email").GetString()!);
    }

    /// <summary>
    /// A client that carries another new customer's token.
    /// </summary>
    public async Task<HttpClient> OutroClienteAsync()
    {
        // Using a separate Cenario leaves the token on this scenario's client as it was.
        var outro = new Cenario(Api);
        await outro.CadastrarClienteAsync();
        return outro.Http;
    }

    public async Task<int> CadastrarEnderecoAsync(int clienteId, string rua = "Rua Augusta", string cidade = "São Paulo")
    {
        var json = await (await Http.PostAsJsonAsync("api/EnderecosClientes", NovoEndereco(clienteId, rua, cidade))).JsonAsync();
        return json.GetProperty("id").GetInt32();
    }

    /// <summary>
    /// A store 2.98 km from Rua Augusta on the routes stand-in's street grid.
    /// </summary>
    public Task<Empresa> CriarEmpresaAsync(int? retiradaEntrega = 2, string cidade = "São Paulo") =>
        Api.NoBancoAsync(context =>
        {
            // Coordinates are set here, so the store needs no geocoding. Status Aprovada is what
            // the dashboard test reads back as statusConveniencia.
            var empresa = new Empresa
            {
                NomeFantasia = $"Loja {Guid.NewGuid():N}",
                RazaoSocial = "Loja Ltda",
                WhatsApp = "11999990000",
                Logradouro = "Rua Augusta",
                Numero = "2000",
                Bairro = "Jardins",
                Cidade = cidade,
                UF = "SP",
                CEP = "01412-000",
                Latitude = -23.5800m,
                Longitude = -46.6553m,
                Regiao = 3,
                RetiradaEntrega = retiradaEntrega,
                Status = EmpresaStatus.Aprovada
            };
            // The store is only added here. NoBancoAsync saves after the lambda returns, and that
            // save gives Empresa.Id the value the tests use.
            context.Empresas.Add(empresa);
            return Task.FromResult(empresa);
        });

    public Task<CategoriaProduto> CriarCategoriaAsync(int ordem = 1, bool ativo = true) =>
        Api.NoBancoAsync(context =>
        {
            // The Guid in the name keeps categories from different tests apart in the shared
            // database.
            var categoria = new CategoriaProduto { Nome = $"Categoria {Guid.NewGuid():N}", Ativo = ativo, Ordem = ordem };
            context.CategoriasProdutos.Add(categoria);
            return Task.FromResult(categoria);
        });

    public async Task<int> CriarProdutoAsync(int? categoriaId = null, string nome = "Cerveja Lata")
    {
        // With no category given, a fresh active one is created first, so each product gets its
        // own category.
        categoriaId ??= (await CriarCategoriaAsync()).Id;
        // The product is posted with whatever token the scenario holds at that moment.
        var json = await (await Http.PostAsJsonAsync("api/Produtos/admin", new { nome, categoriaProdutoId = categoriaId, ativo = true })).JsonAsync();
        return json.GetProperty("id").GetInt32();
    }

    public async Task<int> CadastrarBancoAsync(int empresaId, int banco, string? accountId = null)
    {
        var resposta = await Http.PostAsJsonAsync("api/EmpresasBancos", new
        {
            codigoDaEmpresa = empresaId,
            codigoDoBanco = banco,
            ativo = true,
            agencia = "0001",
            conta = "12345",
            dv = "6",
            accountID = accountId
        });
        // codigo is the id of the bank-account row, which the update and delete routes take in
        // their path.
        return (await resposta.JsonAsync()).GetProperty("codigo").GetInt32();
    }

    public async Task<Pedido> CriarPedidoAsync(int? clienteId = null)
    {
        // Registering here replaces the scenario's token, so the order and every later call belong
        // to this new customer.
        clienteId ??= (await CadastrarClienteAsync()).Id;
        var enderecoId = await CadastrarEnderecoAsync(clienteId.Value);
        var produtoId = await CriarProdutoAsync();
        var json = await (await Http.PostAsJsonAsync("api/Pedidos", new
        {
            clienteId,
            enderecoClienteId = enderecoId,
            observacoes = "bem gelada",
            itens = new[] { new { produtoId, quantidade = 6, observacao = "lata" } }
        })).JsonAsync();
        // Only the three ids are filled in. No other field of this Pedido is read from the API.
        return new Pedido { Id = json.GetProperty("id").GetInt32(), ClienteId = clienteId.Value, EnderecoClienteId = enderecoId };
    }

    /// <summary>
    /// The store's answer to the order, with its id as the customer sees it.
    /// </summary>
    public async Task<int> ResponderAsync(int pedidoId, Empresa empresa, decimal valorTotal = 42.50m)
    {
        // The answer goes out with the scenario's current token. The delivery fee of 8 and the
        // 20-minute window are fixed.
        await (await Http.PostAsJsonAsync("api/Pedidos/responder", new
        {
            pedidoId,
            empresaId = empresa.Id,
            valorTotal,
            taxaEntrega = 8m,
            aceitaRetirada = true,
            prazoEntregaMinutos = 20,
            observacao = $"oferta de {empresa.NomeFantasia}"
        })).JsonAsync();

        var respostas = await (await Http.GetAsync($"api/Pedidos/{pedidoId}/respostas")).JsonAsync();
        // Single fails if zero or several answers carry this store name. The Guid in NomeFantasia
        // makes exactly one match.
        return respostas.EnumerateArray().Single(x => x.GetProperty("empresa").GetString() == empresa.NomeFantasia).GetProperty("id").GetInt32();
    }

    /// <summary>
    /// An order answered by a new store whose active account is at the given bank.
    /// </summary>
    public async Task<(Pedido Pedido, Empresa Empresa, int RespostaId)> PedidoRespondidoAsync(int banco, string? accountId = null)
    {
        // The order comes first, so the new customer's token is the one in place when the bank
        // account and the answer are posted.
        var pedido = await CriarPedidoAsync();
        var empresa = await CriarEmpresaAsync();
        await CadastrarBancoAsync(empresa.Id, banco, accountId);
        return (pedido, empresa, await ResponderAsync(pedido.Id, empresa));
    }

    public async Task<JsonElement> IniciarPagamentoAsync(object pagamento, string? ipCliente = null)
    {
        using var requisicao = new HttpRequestMessage(HttpMethod.Post, "api/Pagamentos/iniciar") { Content = JsonContent.Create(pagamento) };
        // ApiFactory clears the known proxies and networks, so the address in this header becomes
        // the request's client address.
        if (ipCliente != null)
            requisicao.Headers.Add("X-Forwarded-For", ipCliente);

        return await (await Http.SendAsync(requisicao)).JsonAsync();
    }

    /// <summary>
    /// The Asaas stand-in's own route, for tests only: the charge is paid.
    /// </summary>
    public async Task MarcarRecebidaNoAsaasAsync(string cobranca)
    {
        // This is a plain client with no token and no base address. The stub server must be
        // running at the URL held in CALSALOR_STUBS_URL.
        using var stubs = new HttpClient();
        await (await stubs.PostAsync($"{Environment.GetEnvironmentVariable("CALSALOR_STUBS_URL")}/asaas/testes/payments/{cobranca}/receber", null)).JsonAsync();
    }

    public async Task<JsonElement> GetJsonAsync(string rota) => await (await Http.GetAsync(rota)).JsonAsync();

    public async Task<JsonElement> PutJsonAsync(string rota, object? corpo = null) =>
        await (await Http.PutAsJsonAsync(rota, corpo ?? new { })).JsonAsync();
}
