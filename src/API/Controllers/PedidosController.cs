/*
 * Handles the life cycle of customer orders (Pedido) over HTTP. A customer creates an order with
 * items. Companies read the open orders and send priced offers (RespostaPedido). The customer
 * picks one offer, which marks every other offer Perdida. The company then records dispatch and
 * completion. Each action reads and writes through the same request-scoped AppDbContext and
 * usually saves once at the end. Distances come from DistanciaService and drive the suggested
 * delivery time and fee, and several company-facing reads hide the customer's name and address
 * until that company's offer has been chosen.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Enums;
using CalsaLor.API.Services;
using CalsaLor.API.Helpers;

namespace CalsaLor.API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class PedidosController : ControllerBase
    {
        private readonly AppDbContext _context;
        /// <summary>
        /// Its distance result is nullable; every caller in this controller treats null as 0 km.
        /// </summary>
        private readonly DistanciaService _distanciaService;

        public PedidosController(AppDbContext context, DistanciaService distanciaService)
        {
            _context = context;
            _distanciaService = distanciaService;
        }

        /// <summary>
        /// Creates an order and its items inside one database transaction. If the second save
        /// throws, CommitAsync is never reached, and disposing the uncommitted transaction rolls
        /// back the order row too.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CriarPedido(PedidoCadastroDto dto)
        {
            await using var transacao = await _context.Database.BeginTransactionAsync();

            var pedido = new Pedido
            {
                ClienteId = dto.ClienteId,
                EnderecoClienteId = dto.EnderecoClienteId,
                Observacoes = dto.Observacoes
            };

            _context.Pedidos.Add(pedido);

            // The order is saved before its items are added so that the database-generated
            // pedido.Id is available as the foreign key for each PedidoItem.
            await _context.SaveChangesAsync();

            // Items are only staged here; one SaveChangesAsync after the loop inserts them all. An
            // empty Itens list still produces a committed order with no items.
            foreach (var item in dto.Itens)
            {
                var pedidoItem = new PedidoItem
                {
                    PedidoId = pedido.Id,
                    ProdutoId = item.ProdutoId,
                    Quantidade = item.Quantidade,
                    Observacao = item.Observacao
                };

                _context.PedidosItens.Add(pedidoItem);
            }

            await _context.SaveChangesAsync();
            await transacao.CommitAsync();

            return Ok(new
            {
                pedido.Id,
                Mensagem = "Pedido criado com sucesso!"
            });
        }

        /// <summary>
        /// Records one company's priced offer for an order and returns how long the handler took in
        /// milliseconds, measured with DateTime.Now.
        /// </summary>
        [HttpPost("responder")]
        public async Task<IActionResult> ResponderPedido(RespostaPedidoCadastroDto dto)
        {
            var inicio = DateTime.Now;

            var pedido = await _context.Pedidos.FirstOrDefaultAsync(x => x.Id == dto.PedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            // Runs before the bank check, so the distance is looked up even when the request is
            // then rejected for lacking a bank.
            var distanciaKm = await _distanciaService
                .ObterOuCalcularAsync(pedido.EnderecoClienteId, dto.EmpresaId);

            // Projects to int? so that "no active bank row" comes back as null instead of 0.
            // SingleOrDefaultAsync throws if the company has more than one active bank row.
            var codigoDoBanco = await _context.EmpresasBancos
                .AsNoTracking()
                .Where(x => x.CodigoDaEmpresa == dto.EmpresaId && x.Ativo)
                .Select(x => (int?)x.CodigoDoBanco)
                .SingleOrDefaultAsync();

            // A null code also matches this pattern, since null is neither constant, so a missing
            // active bank is rejected here as well. That guarantees codigoDoBanco.Value below has
            // a value.
            if (codigoDoBanco is not (int)BancoTipo.PagBank and not (int)BancoTipo.ASAAS)
            {
                return BadRequest("Configure um banco ativo válido em Meus Bancos antes de responder ao pedido.");
            }

            var resposta = new RespostaPedido
            {
                PedidoId = dto.PedidoId,
                EmpresaId = dto.EmpresaId,
                CodigoDoBanco = codigoDoBanco.Value,
                ValorTotal = dto.ValorTotal,
                TaxaEntrega = dto.TaxaEntrega,
                AceitaRetirada = dto.AceitaRetirada,
                LinkPagamento = dto.LinkPagamento,
                Observacao = dto.Observacao,
                DistanciaKm = distanciaKm ?? 0,
                PrazoEntregaMinutos = dto.PrazoEntregaMinutos,
                Status = RespostaPedidoStatus.Enviada,
            };

            _context.RespostasPedidos.Add(resposta);

            // The offer is saved first so its generated Id can serve as RespostaPedidoId for each
            // offered item.
            await _context.SaveChangesAsync();

            // Items are optional: a null or empty list leaves the offer saved with only its
            // totals.
            if (dto.Itens != null && dto.Itens.Any())
            {
                foreach (var item in dto.Itens)
                {
                    var respostaItem = new RespostaPedidoItem
                    {
                        RespostaPedidoId = resposta.Id,
                        ProdutoId = item.ProdutoId,
                        Quantidade = item.Quantidade,
                        ValorUnitario = item.ValorUnitario,
                        Observacao = item.Observacao
                    };

                    _context.RespostasPedidosItens.Add(respostaItem);
                }

                await _context.SaveChangesAsync();
            }

            var fim = DateTime.Now;
            var ms = (fim - inicio).TotalMilliseconds;

            return Ok(new
            {
                Mensagem = "Resposta enviada com sucesso!",
                TempoMs = ms
            });
        }

        /// <summary>
        /// Lists all offers for an order, cheapest ValorTotal first, in the shape the customer
        /// screen uses. The order itself is loaded only to return 404 when it does not exist.
        /// </summary>
        [HttpGet("{pedidoId}/respostas")]
        public async Task<IActionResult> ObterRespostas(int pedidoId)
        {
            var pedido = await _context.Pedidos
                .Include(x => x.EnderecoCliente)
                .FirstOrDefaultAsync(x => x.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            var respostas = await _context.RespostasPedidos
                .Include(r => r.Empresa)
                .Where(r => r.PedidoId == pedidoId)
                .OrderBy(r => r.ValorTotal)
                .ToListAsync();

            var resposta = new List<RespostaPedidoClienteDto>();

            foreach (var item in respostas)
            {
                // DistanciaKm is a decimal in km. For example, 1.2345 km becomes 1234.5 m here.
                var metros = item.DistanciaKm * 1000;

                var distancia = DistanciaHelper.Formatar((double)metros);

                resposta.Add(new RespostaPedidoClienteDto
                {
                    Id = item.Id,
                    CodigoDoBanco = item.CodigoDoBanco,
                    Empresa = item.Empresa.NomeFantasia,
                    ValorTotal = item.ValorTotal,
                    TaxaEntrega = item.TaxaEntrega,
                    AceitaRetirada = item.AceitaRetirada,
                    RetiradaEntrega = item.Empresa.RetiradaEntrega,
                    LinkPagamento = item.LinkPagamento,
                    Observacao = item.Observacao,
                    Status = item.Status.ToString(),
                    CriadoEm = item.CriadoEm,
                    DistanciaMetros = Convert.ToInt32(Math.Round(metros)),
                    Distancia = distancia
                });
            }

            return Ok(resposta);
        }

        /// <summary>
        /// Chooses an offer and moves the order straight to EmSeparacao, with no delivery-mode
        /// choice or payment step. It is accepted while the order is Aberto or AguardandoPagamento,
        /// so a different offer can still replace an earlier choice at that stage.
        /// </summary>
        [HttpPut("respostas/{respostaId}/escolher")]
        public async Task<IActionResult> EscolherResposta(int respostaId)
        {
            var respostaEscolhida = await _context.RespostasPedidos
                .Include(r => r.Pedido)
                .FirstOrDefaultAsync(r => r.Id == respostaId);

            if (respostaEscolhida == null)
            {
                return NotFound("Resposta não encontrada.");
            }

            if (respostaEscolhida.Pedido.Status is not (PedidoStatus.Aberto or PedidoStatus.AguardandoPagamento))
            {
                return BadRequest("Este pedido não aceita mais a escolha de uma oferta.");
            }

            respostaEscolhida.Status = RespostaPedidoStatus.Escolhida;
            respostaEscolhida.Pedido.Status = PedidoStatus.EmSeparacao;
            respostaEscolhida.Pedido.EmpresaEscolhidaId = respostaEscolhida.EmpresaId;

            // Enumerating this query loads the sibling offers into the same context, so the single
            // SaveChangesAsync below writes the chosen offer, the order and every loser together.
            var outrasRespostas = _context.RespostasPedidos
                .Where(r => r.PedidoId == respostaEscolhida.PedidoId && r.Id != respostaEscolhida.Id);

            // Every other offer, including one chosen before, becomes Perdida. Re-choosing
            // therefore leaves exactly the latest choice marked Escolhida.
            foreach (var outraResposta in outrasRespostas)
            {
                outraResposta.Status = RespostaPedidoStatus.Perdida;
            }

            await _context.SaveChangesAsync();

            return Ok(new { Mensagem = "Resposta escolhida com sucesso!" });
        }

        /// <summary>
        /// Chooses an offer together with a delivery mode (Entrega or Retirada) and moves the order
        /// to AguardandoPagamento rather than EmSeparacao. It accepts the same order statuses as
        /// EscolherResposta.
        /// </summary>
        [HttpPut("respostas/escolher")]
        public async Task<IActionResult> EscolherRespostaV2(EscolherOfertaDto dto)
        {
            var respostaEscolhida = await _context.RespostasPedidos
                .Include(r => r.Pedido)
                .Include(r => r.Empresa)
                .FirstOrDefaultAsync(r => r.Id == dto.RespostaId);

            if (respostaEscolhida == null)
            {
                return NotFound("Resposta não encontrada.");
            }

            if (respostaEscolhida.Pedido.Status is not (PedidoStatus.Aberto or PedidoStatus.AguardandoPagamento))
            {
                return BadRequest("Este pedido não aceita mais a escolha de uma oferta.");
            }

            // RetiradaEntrega encodes what the company offers. 0 rejects Entrega, 1 rejects
            // Retirada, and 2 accepts both.
            var retiradaEntrega = respostaEscolhida.Empresa.RetiradaEntrega;

            // A null value or one outside 0 to 2 means the company's setting cannot be
            // interpreted, so nothing is changed.
            if (retiradaEntrega == null || retiradaEntrega is < 0 or > 2)
            {
                return BadRequest("A conveniência não possui uma forma de recebimento válida configurada.");
            }

            // For example, with RetiradaEntrega = 1, a request for Retirada is refused here, while
            // Entrega passes on to the next check.
            if ((dto.FormaRecebimento == FormaRecebimento.Entrega && retiradaEntrega == 0) ||
                (dto.FormaRecebimento == FormaRecebimento.Retirada && retiradaEntrega == 1))
            {
                return BadRequest("A forma de recebimento escolhida não é oferecida por esta conveniência.");
            }

            // Any FormaRecebimento value other than the two known ones is refused before state
            // changes.
            if (dto.FormaRecebimento != FormaRecebimento.Entrega && dto.FormaRecebimento != FormaRecebimento.Retirada)
            {
                return BadRequest("Forma de recebimento inválida.");
            }

            respostaEscolhida.Status = RespostaPedidoStatus.Escolhida;
            respostaEscolhida.Pedido.Status = PedidoStatus.AguardandoPagamento;
            respostaEscolhida.Pedido.EmpresaEscolhidaId = respostaEscolhida.EmpresaId;
            respostaEscolhida.Pedido.FormaRecebimento = dto.FormaRecebimento;

            // As in EscolherResposta, every other offer for the order is marked Perdida and saved
            // in the same SaveChangesAsync.
            var outrasRespostas = _context.RespostasPedidos
                .Where(r => r.PedidoId == respostaEscolhida.PedidoId && r.Id != respostaEscolhida.Id);

            foreach (var outraResposta in outrasRespostas)
            {
                outraResposta.Status = RespostaPedidoStatus.Perdida;
            }

            await _context.SaveChangesAsync();

            return Ok(new
            {
                Mensagem = "Oferta escolhida com sucesso!",
                PedidoId = respostaEscolhida.Pedido.Id,
                EmpresaId = respostaEscolhida.EmpresaId,
                FormaRecebimento = respostaEscolhida.Pedido.FormaRecebimento,
                StatusPedido = respostaEscolhida.Pedido.Status.ToString()
            });
        }

        /// <summary>
        /// Moves an order to EmSeparacao once payment is confirmed. Only SaiuParaEntrega,
        /// Finalizado, Cancelado and Expirado block it. Any other status, including Aberto and an
        /// order already in EmSeparacao, is set to EmSeparacao.
        /// </summary>
        [HttpPut("{pedidoId}/confirmar-pagamento")]
        public async Task<IActionResult> ConfirmarPagamento(int pedidoId)
        {
            var pedido = await _context.Pedidos.FirstOrDefaultAsync(p => p.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            if (pedido.Status is PedidoStatus.SaiuParaEntrega or PedidoStatus.Finalizado or PedidoStatus.Cancelado or PedidoStatus.Expirado)
            {
                return Conflict("O pagamento deste pedido não pode mais ser confirmado.");
            }

            pedido.Status = PedidoStatus.EmSeparacao;

            await _context.SaveChangesAsync();

            return Ok(new { Mensagem = "Pagamento confirmado com sucesso!" });
        }

        /// <summary>
        /// Marks the order as dispatched and records the courier and vehicle. The current status is
        /// not checked, and each call inserts a new Entrega row for the order.
        /// </summary>
        [HttpPut("{pedidoId}/saiu-entrega")]
        public async Task<IActionResult> SaiuParaEntrega(int pedidoId, SaiuParaEntregaDto dto)
        {
            var pedido = await _context.Pedidos.FirstOrDefaultAsync(p => p.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            pedido.Status = PedidoStatus.SaiuParaEntrega;

            var entrega = new Entrega
            {
                PedidoId = pedidoId,
                NomeEntregador = dto.NomeEntregador,
                TipoVeiculo = dto.TipoVeiculo,
                Placa = dto.Placa
            };

            _context.Entregas.Add(entrega);

            await _context.SaveChangesAsync();

            return Ok(new { Mensagem = "Pedido saiu para entrega!" });
        }

        /// <summary>
        /// Sets the order to Finalizado without checking its current status. It stamps EntregueEm
        /// on the first Entrega found for the order, and an order with no Entrega row is still
        /// finalized.
        /// </summary>
        [HttpPut("{pedidoId}/finalizar")]
        public async Task<IActionResult> FinalizarPedido(int pedidoId)
        {
            var pedido = await _context.Pedidos.FirstOrDefaultAsync(p => p.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            pedido.Status = PedidoStatus.Finalizado;

            var entrega = await _context.Entregas.FirstOrDefaultAsync(e => e.PedidoId == pedidoId);

            if (entrega != null)
            {
                entrega.EntregueEm = DateTime.Now;
            }

            await _context.SaveChangesAsync();

            return Ok(new { Mensagem = "Pedido finalizado com sucesso!" });
        }

        /// <summary>
        /// Customer-side completion. Filtering on both pedidoId and clienteId makes another
        /// customer's order look like 404. Only EmSeparacao or SaiuParaEntrega orders can be
        /// finalized here.
        /// </summary>
        [HttpPut("{pedidoId}/cliente/{clienteId}/finalizar")]
        public async Task<IActionResult> FinalizarPedidoPeloCliente(int pedidoId, int clienteId)
        {
            var pedido = await _context.Pedidos.FirstOrDefaultAsync(p => p.Id == pedidoId && p.ClienteId == clienteId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado para este cliente.");
            }

            if (pedido.Status != PedidoStatus.EmSeparacao &&
                pedido.Status != PedidoStatus.SaiuParaEntrega)
            {
                return Conflict("O pedido ainda não pode ser finalizado pelo cliente.");
            }

            pedido.Status = PedidoStatus.Finalizado;

            // The first matching Entrega gets the delivery time, if one exists. The order is
            // finalized either way.
            var entrega = await _context.Entregas.FirstOrDefaultAsync(e => e.PedidoId == pedidoId);

            if (entrega != null)
            {
                entrega.EntregueEm = DateTime.Now;
            }

            await _context.SaveChangesAsync();

            return Ok(new { Mensagem = "Pedido finalizado pelo cliente." });
        }

        /// <summary>
        /// Lists every Aberto order to a company, not only orders tied to that company. Each entry
        /// says whether this company has already sent an offer ("Aguardando Cliente", with its
        /// value) or not ("Aberto", with value 0). The customer is always shown under a fixed
        /// placeholder name.
        /// </summary>
        [HttpGet("empresa/{empresaId}")]
        public async Task<IActionResult> ObterPedidosDaEmpresa(int empresaId)
        {
            var pedidos = await _context.Pedidos
                .Include(p => p.Cliente)
                .Where(p => p.Status == PedidoStatus.Aberto)
                .OrderByDescending(p => p.CriadoEm)
                .ToListAsync();

            var resultado = new List<object>();

            foreach (var pedido in pedidos)
            {
                // Only this company's own offer is looked up, so other companies' prices never
                // appear in the list.
                var resposta = await _context.RespostasPedidos
                    .FirstOrDefaultAsync(r => r.PedidoId == pedido.Id && r.EmpresaId == empresaId);

                var empresa = await _context.Empresas.FirstOrDefaultAsync(x => x.Id == empresaId);

                var endereco = await _context.EnderecosClientes
                    .FirstOrDefaultAsync(x => x.Id == pedido.EnderecoClienteId);

                // These stay 0 when the company or the address is missing, so the entry is still
                // listed, just without distance or time.
                decimal distanciaKm = 0;
                int prazoSugeridoMinutos = 0;

                if (empresa != null && endereco != null)
                {
                    var distanciaCalculada =
                        await _distanciaService.ObterOuCalcularAsync(endereco.Id, empresa.Id);

                    distanciaKm = distanciaCalculada ?? 0;
                    // Suggested time is 3 minutes per km, rounded up, with a floor of 5. For
                    // example, 0.8 km gives 2.4 and then 3, which becomes 5 minutes. 4.2 km gives
                    // 12.6 and then 13 minutes.
                    prazoSugeridoMinutos = Math.Max(5, (int)Math.Ceiling((double)distanciaKm * 3));
                }

                // An existing offer switches the entry to its value and its observation. Without
                // one, the order's own observations are returned.
                if (resposta != null)
                {
                    resultado.Add(new
                    {
                        PedidoId = pedido.Id,
                        Cliente = "Cliente CalsaLor",
                        Status = "Aguardando Cliente",
                        DistanciaKm = distanciaKm,
                        PrazoSugeridoMinutos = prazoSugeridoMinutos,
                        ValorTotal = resposta.ValorTotal,
                        CriadoEm = pedido.CriadoEm,
                        Observacao = resposta.Observacao
                    });
                }
                else
                {
                    resultado.Add(new
                    {
                        PedidoId = pedido.Id,
                        Cliente = "Cliente CalsaLor",
                        Status = "Aberto",
                        DistanciaKm = distanciaKm,
                        PrazoSugeridoMinutos = prazoSugeridoMinutos,
                        ValorTotal = 0m,
                        CriadoEm = pedido.CriadoEm,
                        Observacao = pedido.Observacoes
                    });
                }
            }

            return Ok(resultado);
        }

        /// <summary>
        /// Lists orders in which this company's offer was chosen and that are EmSeparacao,
        /// SaiuParaEntrega or Finalizado. Orders still in AguardandoPagamento are not included.
        /// </summary>
        [HttpGet("empresa/{empresaId}/ativos")]
        public async Task<IActionResult> ObterPedidosAtivos(int empresaId)
        {
            var pedidos = await _context.Pedidos
                .Include(p => p.Cliente)
                .Where(p => p.EmpresaEscolhidaId == empresaId &&
                           (p.Status == PedidoStatus.EmSeparacao ||
                            p.Status == PedidoStatus.SaiuParaEntrega ||
                            p.Status == PedidoStatus.Finalizado))
                .OrderByDescending(p => p.CriadoEm)
                .ToListAsync();

            var resultado = new List<object>();

            foreach (var pedido in pedidos)
            {
                var resposta = await _context.RespostasPedidos
                    .FirstOrDefaultAsync(r => r.PedidoId == pedido.Id && r.EmpresaId == empresaId);

                var empresa = await _context.Empresas.FirstOrDefaultAsync(x => x.Id == empresaId);

                var endereco = await _context.EnderecosClientes
                    .FirstOrDefaultAsync(x => x.Id == pedido.EnderecoClienteId);

                var entrega = await _context.Entregas
                    .FirstOrDefaultAsync(x => x.PedidoId == pedido.Id);

                decimal distanciaKm = 0;
                int prazoSugeridoMinutos = 0;

                if (empresa != null && endereco != null)
                {
                    var distanciaCalculada =
                        await _distanciaService.ObterOuCalcularAsync(endereco.Id, empresa.Id);

                    distanciaKm = distanciaCalculada ?? 0;
                    // Same rule as in ObterPedidosDaEmpresa: ceil(km × 3) minutes, at least 5.
                    prazoSugeridoMinutos = Math.Max(5, (int)Math.Ceiling((double)distanciaKm * 3));
                }

                resultado.Add(new
                {
                    PedidoId = pedido.Id,
                    Cliente = "Cliente CalsaLor",
                    Status = pedido.Status.ToString(),
                    DistanciaKm = distanciaKm,
                    PrazoSugeridoMinutos = prazoSugeridoMinutos,
                    ValorTotal = resposta?.ValorTotal ?? 0,
                    CriadoEm = pedido.CriadoEm,
                    Observacao = pedido.Observacoes,
                    NomeEntregador = entrega?.NomeEntregador ?? "",
                    TipoVeiculo = entrega?.TipoVeiculo.ToString() ?? "",
                    Placa = entrega?.Placa ?? ""
                });
            }

            return Ok(resultado);
        }

        /// <summary>
        /// Returns an order's details as one company sees them. That company's latest offer and its
        /// items are included. The customer's name and address are revealed only once this company
        /// is the chosen one and the order has reached EmSeparacao, SaiuParaEntrega or Finalizado.
        /// </summary>
        [HttpGet("detalhes/{pedidoId}/{empresaId}")]
        public async Task<IActionResult> ObterDetalhesPedido(int pedidoId, int empresaId)
        {
            var pedido = await _context.Pedidos
                .Include(p => p.Cliente)
                .Include(p => p.EnderecoCliente)
                .FirstOrDefaultAsync(p => p.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            // When this is false, the name is replaced by the placeholder and the address is sent
            // as an empty string.
            bool compartilharDados =
                pedido.EmpresaEscolhidaId == empresaId &&
                (pedido.Status == PedidoStatus.EmSeparacao ||
                 pedido.Status == PedidoStatus.SaiuParaEntrega ||
                 pedido.Status == PedidoStatus.Finalizado);

            // If the company sent several offers for the order, the one with the highest Id is
            // used.
            var resposta = await _context.RespostasPedidos
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(r => r.PedidoId == pedidoId && r.EmpresaId == empresaId);

            var itens = await _context.PedidosItens
                .Include(i => i.Produto)
                .Where(i => i.PedidoId == pedidoId)
                .Select(i => new
                {
                    i.ProdutoId,
                    Produto = i.Produto.Nome,
                    i.Quantidade,
                    i.Observacao
                })
                .ToListAsync();

            var itensResposta = new List<RespostaPedidoItemDetalheDto>();

            if (resposta == null)
            {
                itensResposta = new List<RespostaPedidoItemDetalheDto>();
            }
            else
            {
                itensResposta = await _context.RespostasPedidosItens
                .Include(x => x.Produto)
                .Where(x => x.RespostaPedidoId == resposta.Id)
                .Select(x => new RespostaPedidoItemDetalheDto
                {
                    Produto = x.Produto.Nome,
                    Quantidade = x.Quantidade,
                    ValorUnitario = x.ValorUnitario,
                    ValorTotalItem = x.Quantidade * x.ValorUnitario,
                    Observacao = x.Observacao
                })
                .ToListAsync();
            }

            // The sum of item lines is returned separately from the offer's stored ValorTotal and
            // TaxaEntrega, and the two are not reconciled here. With no offer, the list is empty
            // and the sum is 0.
            var totalItensResposta = itensResposta.Sum(x => x.ValorTotalItem);

            return Ok(new
            {
                PedidoId = pedido.Id,
                Cliente = compartilharDados ? pedido.Cliente.Nome : "Cliente CalsaLor",
                Status = pedido.Status.ToString(),
                EnderecoEntrega = compartilharDados
                    ? $"{pedido.EnderecoCliente.Rua}, {pedido.EnderecoCliente.Numero} - {pedido.EnderecoCliente.Bairro}"
                    : "",
                Observacoes = pedido.Observacoes,
                Itens = itens,
                ItensResposta = itensResposta,
                ValorItensResposta = totalItensResposta,
                TaxaEntrega = resposta?.TaxaEntrega ?? 0,
                ValorTotal = resposta?.ValorTotal ?? 0,
                PrazoEntregaMinutos = resposta?.PrazoEntregaMinutos ?? 0,
                LinkPagamento = resposta?.LinkPagamento ?? ""
            });
        }

        /// <summary>
        /// Builds the data a company needs to prepare an offer: distance, suggested time, a
        /// suggested delivery fee and the order's items, each priced with the company's own unit
        /// price for that product. A missing order, company or customer address each return their
        /// own 404.
        /// </summary>
        [HttpGet("resposta/{pedidoId}/{empresaId}")]
        public async Task<IActionResult> ObterDadosRespostaPedido(int pedidoId, int empresaId)
        {
            var pedido = await _context.Pedidos
                .FirstOrDefaultAsync(x => x.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            var empresa = await _context.Empresas.FirstOrDefaultAsync(x => x.Id == empresaId);

            if (empresa == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            var endereco = await _context.EnderecosClientes
                .FirstOrDefaultAsync(x => x.Id == pedido.EnderecoClienteId);

            if (endereco == null)
            {
                return NotFound("Endereço do cliente não encontrado.");
            }

            var distanciaCalculada = await _distanciaService.ObterOuCalcularAsync(endereco.Id, empresa.Id);

            var distanciaKm = distanciaCalculada ?? 0;

            var prazoSugeridoMinutos = Math.Max(5, (int)Math.Ceiling((double)distanciaKm * 3));

            // The unit price comes from a correlated subquery on EmpresasProdutos for this company
            // and product, evaluated inside the same database query.
            var itens = await _context.PedidosItens
                .Include(x => x.Produto)
                .Where(x => x.PedidoId == pedidoId)
                .Select(x => new PedidoRespostaTelaItemDto
                {
                    ProdutoId = x.ProdutoId,
                    Produto = x.Produto.Nome,
                    Quantidade = x.Quantidade,
                    Observacao = x.Observacao,
                    ValorUnitario = _context.EmpresasProdutos
                        .Where(ep => ep.EmpresaId == empresaId && ep.ProdutoId == x.ProdutoId)
                        .Select(ep => ep.ValorUnitario)
                        .FirstOrDefault()
                })
                .ToListAsync();

            // The fee comes from distance bands whose lower bounds are exclusive: up to 2 km costs
            // 5, above 2 costs 8, above 5 costs 12, and above 10 costs 15. For example, exactly
            // 5.0 km costs 8, and exactly 10.0 km costs 12.
            decimal taxaEntregaSugerida = 5;

            if (distanciaKm > 10)
            {
                taxaEntregaSugerida = 15;
            }
            else if (distanciaKm > 5)
            {
                taxaEntregaSugerida = 12;
            }
            else if (distanciaKm > 2)
            {
                taxaEntregaSugerida = 8;
            }

            return Ok(new PedidoRespostaTelaDto
            {
                PedidoId = pedidoId,
                DistanciaKm = distanciaKm,
                PrazoSugerido = prazoSugeridoMinutos,
                TaxaEntregaSugerida = taxaEntregaSugerida,
                Itens = itens
            });
        }

        /// <summary>
        /// Summarises every order of one customer, newest first. Each summary includes item and
        /// offer counts, the chosen offer's value, the chosen company's name and the latest
        /// payment's method and status. It issues several queries per order.
        /// </summary>
        [HttpGet("cliente/{clienteId}")]
        public async Task<IActionResult> ObterPedidosDoCliente(int clienteId)
        {
            var clienteExiste = await _context.Clientes.AnyAsync(x => x.Id == clienteId);

            if (!clienteExiste)
            {
                return NotFound("Cliente não encontrado.");
            }

            var pedidos = await _context.Pedidos
                .Where(x => x.ClienteId == clienteId)
                .OrderByDescending(x => x.CriadoEm)
                .ToListAsync();

            var resultado = new List<PedidoClienteDto>();

            foreach (var pedido in pedidos)
            {
                var quantidadeItens = await _context.PedidosItens
                    .CountAsync(x => x.PedidoId == pedido.Id);

                var quantidadeOfertas = await _context.RespostasPedidos
                    .CountAsync(x => x.PedidoId == pedido.Id);

                // Only the offer marked Escolhida counts for the value and the payment lookup.
                // Orders with no chosen offer report ValorTotal 0 and null payment fields.
                var respostaEscolhida = await _context.RespostasPedidos
                    .Where(x => x.PedidoId == pedido.Id && x.Status == RespostaPedidoStatus.Escolhida)
                    .Select(x => new
                    {
                        x.Id,
                        x.ValorTotal
                    })
                    .FirstOrDefaultAsync();

                string? nomeEmpresa = null;
                // A company id of 0 or less, or none, is treated as "no company chosen", so both
                // the name and EmpresaId stay null.
                if (pedido.EmpresaEscolhidaId > 0)
                {
                    nomeEmpresa = await _context.Empresas
                        .Where(x => x.Id == pedido.EmpresaEscolhidaId)
                        .Select(x => x.NomeFantasia)
                        .FirstOrDefaultAsync();
                }

                string? formaPagamento = null;
                string? statusPagamento = null;

                if (respostaEscolhida != null)
                {
                    // When a chosen offer has several payments, the one with the highest Id is
                    // reported.
                    var pagamento = await _context.Pagamentos
                        .Where(x => x.RespostaPedidoId == respostaEscolhida.Id)
                        .OrderByDescending(x => x.Id)
                        .Select(x => new
                        {
                            x.FormaPagamento,
                            x.Status
                        })
                        .FirstOrDefaultAsync();

                    if (pagamento != null)
                    {
                        formaPagamento = pagamento.FormaPagamento.ToString();
                        statusPagamento = pagamento.Status.ToString();
                    }
                }

                resultado.Add(new PedidoClienteDto
                {
                    PedidoId = pedido.Id,
                    Status = pedido.Status.ToString(),
                    CriadoEm = pedido.CriadoEm,
                    QuantidadeItens = quantidadeItens,
                    QuantidadeOfertas = quantidadeOfertas,
                    ValorTotal = respostaEscolhida?.ValorTotal ?? 0,
                    FormaRecebimento = pedido.FormaRecebimento?.ToString(),
                    EmpresaId = pedido.EmpresaEscolhidaId > 0 ? pedido.EmpresaEscolhidaId : null,
                    EmpresaNomeFantasia = nomeEmpresa,
                    FormaPagamento = formaPagamento,
                    StatusPagamento = statusPagamento
                });
            }

            return Ok(resultado);
        }

        /// <summary>
        /// Customer view of one order with its requested items and a one-line address. The
        /// clienteId filter makes orders of other customers answer 404.
        /// </summary>
        [HttpGet("cliente/{clienteId}/{pedidoId}")]
        public async Task<IActionResult> ObterDetalhesPedidoCliente(int clienteId, int pedidoId)
        {
            var pedido = await _context.Pedidos
                .Include(x => x.EnderecoCliente)
                .FirstOrDefaultAsync(x => x.Id == pedidoId && x.ClienteId == clienteId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            var itens = await _context.PedidosItens
                .Include(x => x.Produto)
                .Where(x => x.PedidoId == pedidoId)
                .Select(x => new PedidoClienteItemDto
                {
                    Produto = x.Produto.Nome,
                    Quantidade = x.Quantidade,
                    Observacao = x.Observacao
                })
                .ToListAsync();

            var resultado = new PedidoClienteDetalheDto
            {
                PedidoId = pedido.Id,
                Status = pedido.Status.ToString(),
                CriadoEm = pedido.CriadoEm,
                Observacoes = pedido.Observacoes,
                Endereco = $"{pedido.EnderecoCliente.Rua}, {pedido.EnderecoCliente.Numero} - {pedido.EnderecoCliente.Bairro}",
                Itens = itens
            };

            return Ok(resultado);
        }
        /// <summary>
        /// Lightweight tracking for one order: its status plus the first Entrega row found, with
        /// empty strings and a null EntregueEm before dispatch.
        /// </summary>
        [HttpGet("{pedidoId}/acompanhamento")]
        public async Task<IActionResult> AcompanharPedido(int pedidoId)
        {
            var pedido = await _context.Pedidos
                .FirstOrDefaultAsync(p => p.Id == pedidoId);

            if (pedido == null)
            {
                return NotFound("Pedido não encontrado.");
            }

            var entrega = await _context.Entregas
                .FirstOrDefaultAsync(e => e.PedidoId == pedidoId);

            return Ok(new PedidoAcompanhamentoDto
            {
                PedidoId = pedido.Id,
                Status = pedido.Status.ToString(),
                NomeEntregador = entrega?.NomeEntregador ?? "",
                TipoVeiculo = entrega?.TipoVeiculo.ToString() ?? "",
                Placa = entrega?.Placa ?? "",
                EntregueEm = entrega?.EntregueEm
            });
        }

        /// <summary>
        /// Both cancel routes share CancelarPedidoInterno. This one takes the order id directly.
        /// </summary>
        [HttpPut("{pedidoId}/cancelar")]
public async Task<IActionResult> CancelarPedido(int pedidoId)
{
    return await CancelarPedidoInterno(pedidoId);
}

/// <summary>
/// Cancels via an offer id by resolving the order that offer belongs to. An unknown offer id
/// returns 404 before the order is looked up.
/// </summary>
[HttpPut("cancelar-por-resposta/{respostaPedidoId}")]
public async Task<IActionResult> CancelarPedidoPorResposta(int respostaPedidoId)
{
    var resposta = await _context.RespostasPedidos
        .FirstOrDefaultAsync(x => x.Id == respostaPedidoId);

    if (resposta == null)
    {
        return NotFound("Resposta do pedido não encontrada.");
    }

    return await CancelarPedidoInterno(resposta.PedidoId);

}

        /// <summary>
        /// Cancels an order that is still Aberto or AguardandoPagamento and marks all of its offers
        /// Expirada in one save. Cancelado, Expirado and Finalizado are checked first so each gets
        /// its own message. Any other status falls through to the generic refusal.
        /// </summary>
        private async Task<IActionResult> CancelarPedidoInterno(int pedidoId)
{
    var pedido = await _context.Pedidos
        .FirstOrDefaultAsync(x => x.Id == pedidoId);

    if (pedido == null)
    {
        return NotFound("Pedido não encontrado.");
    }

    if (pedido.Status == PedidoStatus.Cancelado)
    {
        return BadRequest("O pedido já está cancelado.");
    }

    if (pedido.Status == PedidoStatus.Expirado)
    {
        return BadRequest("O pedido já está expirado.");
    }

    if (pedido.Status == PedidoStatus.Finalizado)
    {
        return BadRequest("O pedido já está finalizado.");
    }

    if (pedido.Status != PedidoStatus.Aberto &&
        pedido.Status != PedidoStatus.AguardandoPagamento)
    {
        return BadRequest("Este pedido não pode mais ser cancelado.");
    }

    pedido.Status = PedidoStatus.Cancelado;

    var respostas = await _context.RespostasPedidos
        .Where(x => x.PedidoId == pedido.Id)
        .ToListAsync();

    // Every offer is marked Expirada, including one already Escolhida.
    foreach (var resposta in respostas)
    {
        resposta.Status = RespostaPedidoStatus.Expirada;
    }

    await _context.SaveChangesAsync();

    return Ok(new
    {
        Sucesso = true,
        PedidoId = pedido.Id,
        Status = pedido.Status.ToString(),
        Mensagem = "Pedido cancelado com sucesso."
    });
}
/// <summary>
/// Full detail for the customer screen. It combines the chosen company, the delivery address, the
/// chosen offer with its priced items, and that offer's latest payment and the order's latest
/// Entrega, each by highest Id. Sections with no data are returned as null. It is looked up by
/// order id alone.
/// </summary>
[HttpGet("{pedidoId}/detalhes-cliente")]
public async Task<IActionResult> ObterDetalhesPedidoClienteCompleto(int pedidoId)
{
    var pedido = await _context.Pedidos
        .Include(x => x.EnderecoCliente)
        .Include(x => x.EmpresaEscolhida)
        .FirstOrDefaultAsync(x => x.Id == pedidoId);

    if (pedido == null)
    {
        return NotFound("Pedido não encontrado.");
    }

    // ThenInclude loads each offered item's Produto so name and photo can be read in memory below.
    var resposta = await _context.RespostasPedidos
        .Include(x => x.Itens)
            .ThenInclude(x => x.Produto)
        .FirstOrDefaultAsync(x => x.PedidoId == pedido.Id && x.Status == RespostaPedidoStatus.Escolhida);

    Pagamento? pagamento = null;

    if (resposta != null)
    {
        pagamento = await _context.Pagamentos
            .Where(x => x.RespostaPedidoId == resposta.Id)
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync();
    }

    var entrega = await _context.Entregas
        .Where(x => x.PedidoId == pedido.Id)
        .OrderByDescending(x => x.Id)
        .FirstOrDefaultAsync();

    var resultado = new PedidoDetalhesDto
    {
        PedidoId = pedido.Id,
        Status = pedido.Status.ToString(),
        CriadoEm = pedido.CriadoEm,
        Observacoes = pedido.Observacoes,
        FormaRecebimento = pedido.FormaRecebimento?.ToString(),

        Empresa = pedido.EmpresaEscolhida == null ? null : new PedidoDetalhesEmpresaDto
        {
            Id = pedido.EmpresaEscolhida.Id,
            NomeFantasia = pedido.EmpresaEscolhida.NomeFantasia,
            WhatsApp = pedido.EmpresaEscolhida.WhatsApp,
            Logradouro = pedido.EmpresaEscolhida.Logradouro,
            Numero = pedido.EmpresaEscolhida.Numero,
            Complemento = pedido.EmpresaEscolhida.Complemento,
            Bairro = pedido.EmpresaEscolhida.Bairro,
            Cidade = pedido.EmpresaEscolhida.Cidade,
            UF = pedido.EmpresaEscolhida.UF,
            CEP = pedido.EmpresaEscolhida.CEP,
            Latitude = pedido.EmpresaEscolhida.Latitude,
            Longitude = pedido.EmpresaEscolhida.Longitude
        },

        EnderecoEntrega = pedido.EnderecoCliente == null ? null : new PedidoDetalhesEnderecoDto
        {
            Id = pedido.EnderecoCliente.Id,
            Nome = pedido.EnderecoCliente.Nome,
            Rua = pedido.EnderecoCliente.Rua,
            Numero = pedido.EnderecoCliente.Numero,
            Complemento = pedido.EnderecoCliente.Complemento,
            Bairro = pedido.EnderecoCliente.Bairro,
            Cidade = pedido.EnderecoCliente.Cidade,
            Estado = pedido.EnderecoCliente.Estado,
            CEP = pedido.EnderecoCliente.CEP,
            Latitude = pedido.EnderecoCliente.Latitude,
            Longitude = pedido.EnderecoCliente.Longitude
        },

        Resposta = resposta == null ? null : new PedidoDetalhesRespostaDto
        {
            RespostaPedidoId = resposta.Id,
            ValorTotal = resposta.ValorTotal,
            TaxaEntrega = resposta.TaxaEntrega,
            AceitaRetirada = resposta.AceitaRetirada,
            CriadoEm = resposta.CriadoEm,

            Itens = resposta.Itens.Select(x => new PedidoDetalhesItemDto
            {
                ProdutoId = x.ProdutoId,
                Nome = x.Produto.Nome,
                Foto = x.Produto.Foto,
                Quantidade = x.Quantidade,
                ValorUnitario = x.ValorUnitario,
                ValorTotal = x.Quantidade * x.ValorUnitario,
                Observacao = x.Observacao
            }).ToList()
        },

        Pagamento = pagamento == null ? null : new PedidoDetalhesPagamentoDto
        {
            Id = pagamento.Id,
            FormaPagamento = pagamento.FormaPagamento.ToString(),
            Status = pagamento.Status.ToString(),
            CriadoEm = pagamento.CriadoEm,
            PagoEm = pagamento.PagoEm
        },

        Entrega = entrega == null ? null : new PedidoDetalhesEntregaDto
        {
            Id = entrega.Id,
            NomeEntregador = entrega.NomeEntregador,
            TipoVeiculo = entrega.TipoVeiculo.ToString(),
            Placa = entrega.Placa,
            SaiuParaEntregaEm = entrega.SaiuParaEntregaEm,
            EntregueEm = entrega.EntregueEm
        }
    };

    return Ok(resultado);
}
        /// <summary>
        /// Returns the customer's current in-progress order, or null. It also expires lapsed orders
        /// on the way. Orders are scanned newest first. An Aberto or AguardandoPagamento order
        /// whose ExpiraEm has passed is switched to Expirado, with its offers set to Expirada, and
        /// skipped. The first order still in progress is returned.
        /// </summary>
        [HttpGet("cliente/{clienteId}/pedido-aberto")]
        public async Task<IActionResult> ObterPedidoAberto(int clienteId)
        {
            var pedidos = await _context.Pedidos
                .Where(x => x.ClienteId == clienteId &&
                            (x.Status == PedidoStatus.Aberto ||
                             x.Status == PedidoStatus.AguardandoPagamento ||
                             x.Status == PedidoStatus.EmSeparacao ||
                             x.Status == PedidoStatus.SaiuParaEntrega))
                .OrderByDescending(x => x.CriadoEm)
                .ToListAsync();

            foreach (var pedido in pedidos)
            {
                // Only orders that have not yet been paid for or dispatched can lapse. EmSeparacao
                // and SaiuParaEntrega orders are returned whatever their ExpiraEm.
                var podeExpirar = pedido.Status == PedidoStatus.Aberto ||
                                  pedido.Status == PedidoStatus.AguardandoPagamento;

                if (podeExpirar && pedido.ExpiraEm <= DateTime.Now)
                {
                    pedido.Status = PedidoStatus.Expirado;

                    var respostas = await _context.RespostasPedidos
                        .Where(x => x.PedidoId == pedido.Id)
                        .ToListAsync();

                    foreach (var resposta in respostas)
                    {
                        resposta.Status = RespostaPedidoStatus.Expirada;
                    }

                    // Expired orders are not returned. Their changes stay tracked and are saved by
                    // whichever SaveChangesAsync runs next.
                    continue;
                }

                var totalRespostas = await _context.RespostasPedidos
                    .CountAsync(x => x.PedidoId == pedido.Id);

                int? respostaPedidoId = null;
                int codigoDoBanco = 0;
                decimal? valorTotalResposta = null;

                // An Aberto order has no chosen offer yet, so respostaPedidoId and valorTotal stay
                // null and codigoDoBanco stays 0.
                if (pedido.Status == PedidoStatus.AguardandoPagamento ||
                    pedido.Status == PedidoStatus.EmSeparacao ||
                    pedido.Status == PedidoStatus.SaiuParaEntrega)
                {
                    var resposta = await _context.RespostasPedidos
                        .Where(x => x.PedidoId == pedido.Id &&
                                    x.Status == RespostaPedidoStatus.Escolhida)
                        .Select(x => new
                        {
                            x.Id,
                            x.CodigoDoBanco,
                            x.ValorTotal
                        })
                        .FirstOrDefaultAsync();

                    if (resposta != null)
                    {
                        respostaPedidoId = resposta.Id;
                        codigoDoBanco = resposta.CodigoDoBanco;
                        valorTotalResposta = resposta.ValorTotal;
                    }
                }

                // This save persists the expirations of any newer orders skipped earlier in the
                // loop before this order is returned.
                await _context.SaveChangesAsync();

                int? tempoRestanteSegundos = null;

                if (podeExpirar)
                {
                    // Remaining time is rounded up and clamped at 0. For example, 90.2 s left is
                    // reported as 91. It stays null for orders that cannot expire.
                    tempoRestanteSegundos = Math.Max(
                        0,
                        (int)Math
                            .Ceiling((pedido.ExpiraEm - DateTime.Now).TotalSeconds)
                    );
                }

                return Ok(new
                {
                    pedidoId = pedido.Id,
                    status = pedido.Status.ToString(),
                    expiraEm = new DateTimeOffset(DateTime.SpecifyKind(pedido.ExpiraEm, DateTimeKind.Local)),
                    tempoRestanteSegundos,
                    quantidadeRespostas = totalRespostas,
                    respostaPedidoId,
                    codigoDoBanco,
                    valorTotal = valorTotalResposta
                });
            }

            // Reached when no order is in progress. This save still writes any expirations made in
            // the loop, and the response body is null.
            await _context.SaveChangesAsync();

            return Ok(null);
        }
    }
}
