/*
 * Serves the client-account HTTP API: anonymous registration and login, which both return a signed
 * JWT, plus authenticated endpoints that read and update a client and manage its delivery
 * addresses. Registration and login both finish in GerarLoginResposta, which builds the token and
 * the response body. The per-client endpoints load the target record first, then pass the owning
 * client id to User.EhOCliente and answer 403 when it returns false. All writes go through the
 * injected AppDbContext: changes are made on tracked entities and then written by
 * SaveChangesAsync. Each address carries an Ativo flag for soft removal and a Principal flag that
 * marks the default address.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Helpers;
using CalsaLor.API.Services;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using CalsaLor.Services;

namespace CalsaLor.API.Controllers
{
    /// <summary>
    /// The class-level [Authorize] covers every action. Only Cadastrar and Login opt out with
    /// [AllowAnonymous]. The route template resolves to api/Clientes.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/[controller]")]
    public class ClientesController : ControllerBase
    {
        /// <summary>
        /// The database context, configuration (read only for Jwt:Key) and mail sender are received
        /// through constructor injection and kept for the lifetime of this controller instance.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly EmailService _emailService;

        public ClientesController(AppDbContext context, IConfiguration configuration, EmailService emailService)
        {
            _context = context;
            _configuration = configuration;
            _emailService = emailService;
        }

        // ==========================================
        // CADASTRAR CLIENTE
        // ==========================================
        [AllowAnonymous]
        [HttpPost("cadastrar")]
        public async Task<IActionResult> Cadastrar(ClienteCadastroDto dto)
        {
            // The CPF is checked before anything else, so an invalid CPF returns 400 without
            // touching the database.
            if (!CpfValidator.IsValid(dto.CPF))
            {
                return BadRequest("Informe um CPF válido.");
            }

            var emailNormalizado = dto.Email?.Trim().ToLower();

            var existeCliente = await _context.Clientes
                .AnyAsync(x => x.Email == emailNormalizado);

            if (existeCliente)
            {
                return BadRequest("Já existe um cliente com este e-mail.");
            }

            // Apelido falls back to the trimmed Nome when blank. For example, Nome " Ana " with an
            // empty Apelido stores "Ana" in both fields. The CPF is stored in its normalized form,
            // and the password is kept only as a BCrypt hash.
            var cliente = new Cliente
            {
                Nome        = dto.Nome.Trim(),
                Sobrenome   = dto.Sobrenome.Trim(),
                Apelido     = string.IsNullOrWhiteSpace(dto.Apelido)
                                ? dto.Nome.Trim()
                                : dto.Apelido.Trim(),
                CPF         = CpfValidator.Normalize(dto.CPF),
                WhatsApp    = dto.WhatsApp.Trim(),
                Email       = dto.Email.Trim().ToLower(),
                SenhaHash   = BCrypt.Net.BCrypt.HashPassword(dto.Senha),

                AceitouTermosUso           = dto.AceitouTermosUso,
                AceitouPoliticaPrivacidade = dto.AceitouPoliticaPrivacidade,
                VersaoTermosUso            = "1.0",
                DataAceite                 = DateTime.Now,

                DataCadastro        = DateTime.Now,
                UltimaAlteracao     = DateTime.Now,
                Ativo = true
            };

            // This call only starts tracking the entity. If either terms check below returns 400,
            // SaveChangesAsync is never reached and nothing is written.
            _context.Clientes.Add(cliente);

            if (!dto.AceitouTermosUso)
            {
                return BadRequest("É necessário aceitar os Termos de Uso.");
            }

            if (!dto.AceitouPoliticaPrivacidade)
            {
                return BadRequest("É necessário aceitar a Política de Privacidade.");
            }

            // The first save inserts the row, so the cliente.Id used later in the token is
            // populated by this point.
            await _context.SaveChangesAsync();

            // UltimoLogin is set in a second save because registration also signs the client in,
            // through the token returned at the end.
            cliente.UltimoLogin = DateTime.Now;

            await _context.SaveChangesAsync();

            // Welcome-mail errors are caught and written to the console, so a mail failure never
            // turns a completed registration into an error response.
            try
            {
                await _emailService.EnviarAsync(
                    cliente.Email,
                    "🍻 Bem-vindo ao CalsaLor!",
                    $@"Olá, {(string.IsNullOrWhiteSpace(cliente.Apelido) ? cliente.Nome : cliente.Apelido)}!

Seu cadastro foi realizado com sucesso.

Agora você já pode:

🍺 Comparar ofertas das conveniências próximas;

🚚 Escolher entre receber em casa ou retirar no local;

💳 Efetuar seus pagamentos com segurança diretamente pelo aplicativo.

Estamos muito felizes em ter você conosco!

---------------------------------------

Data do cadastro:
{cliente.DataCadastro:dd/MM/yyyy HH:mm:ss}

Versão dos Termos de Uso:
{cliente.VersaoTermosUso}

---------------------------------------

Equipe CalsaLor 🍻

Você escolhe. A gente entrega.

https://bebidas.example"
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine("================================");
                Console.WriteLine("ERRO AO ENVIAR EMAIL DE BOAS-VINDAS");
                Console.WriteLine(ex.Message);
                Console.WriteLine("================================");
            }

            // This notifies a fixed mailbox of the new signup. Any exception is swallowed without
            // logging, so the response does not depend on it.
            try
            {
                await _emailService.EnviarAsync(
                    "contato@bebidas.example",
                    "🍻 Novo cliente cadastrado",
                    $@"Um novo cliente realizou cadastro.

Nome........: {cliente.Nome} {cliente.Sobrenome}

Apelido.....: {cliente.Apelido}

WhatsApp....: {cliente.WhatsApp}

E-mail......: {cliente.Email}

Data.........: {DateTime.Now:dd/MM/yyyy HH:mm:ss}"
                );
            }
            catch
            {
            }

            // Returns the same token payload as Login, so the caller is already authenticated
            // after registering.
            return Ok(GerarLoginResposta(cliente));
        }

        // ==========================================
        // LOGIN
        // ==========================================
        [AllowAnonymous]
        [HttpPost("login")]
        public async Task<IActionResult> Login(ClienteLoginDto dto)
        {
            // This uses the same normalization as Cadastrar, so lookups match the stored
            // lower-case e-mail.
            var emailNormalizado = dto.Email?.Trim().ToLower();

            var cliente = await _context.Clientes
                .FirstOrDefaultAsync(x => x.Email == emailNormalizado);

            if (cliente == null)
            {
                // Unknown e-mail and wrong password return the identical 401 message, so the
                // response does not reveal which of the two failed.
                return Unauthorized("E-mail ou senha inválidos.");
            }

            // BCrypt.Verify hashes the supplied password with the salt embedded in the stored hash
            // and compares the results.
            var senhaValida = BCrypt.Net.BCrypt.Verify(dto.Senha, cliente.SenhaHash);

            if (!senhaValida)
            {
                return Unauthorized("E-mail ou senha inválidos.");
            }

            // The last-login timestamp is saved only after the password check succeeds.
            cliente.UltimoLogin = DateTime.Now;
            await _context.SaveChangesAsync();

            return Ok(GerarLoginResposta(cliente));
        }


        // ==========================================
        // OBTER CLIENTES
        // ==========================================
        [HttpGet]
        public async Task<ActionResult<List<ClienteDto>>> ObterClientes()
        {
            // Returns every client, ordered by Nome. QuantidadeEnderecos is a correlated count
            // over EnderecosClientes, which EF translates into the same SQL query. It has no Ativo
            // filter, so inactive addresses are counted too.
            var clientes = await _context.Clientes
                .Select(cliente => new ClienteDto
                {
                    Id = cliente.Id,

                    Nome = cliente.Nome,

                    WhatsApp = cliente.WhatsApp,

                    Email = cliente.Email,

                    Ativo = cliente.Ativo,

                    DataCadastro = cliente.DataCadastro,

                    QuantidadeEnderecos =
                        _context.EnderecosClientes
                            .Count(e => e.ClienteId == cliente.Id)
                })
                .OrderBy(x => x.Nome)
                .ToListAsync();

            return Ok(clientes);
        }

        // ==========================================
        // OBTER CLIENTE POR ID
        // ==========================================
        [HttpGet("{id}")]
        public async Task<ActionResult<ClienteDetalheDto>> ObterCliente(int id)
        {
            // Existence is checked before ownership: a missing id gives 404, and an existing id
            // owned by someone else gives 403.
            var cliente = await _context.Clientes
                .FirstOrDefaultAsync(x => x.Id == id);

            if (cliente == null)
                return NotFound();

            if (!User.EhOCliente(id))
                return Forbid();

            // The result maps only profile fields, so SenhaHash and the timestamps other than
            // DataCadastro never leave the server.
            var dto = new ClienteDetalheDto
            {
                Id = cliente.Id,
                Nome = cliente.Nome,
                Sobrenome = cliente.Sobrenome,
                Apelido = cliente.Apelido,
                CPF = cliente.CPF,
                WhatsApp = cliente.WhatsApp,
                Email = cliente.Email,
                Ativo = cliente.Ativo,
                DataCadastro = cliente.DataCadastro
            };

            return Ok(dto);
        }

        // ==========================================
        // OBTER ENDEREÇOS DO CLIENTE
        // ==========================================
        [HttpGet("{id}/enderecos")]
        public async Task<ActionResult<List<EnderecoClienteDto>>> ObterEnderecos(int id)
        {
            var clienteExiste = await _context.Clientes
                .AnyAsync(x => x.Id == id);

            if (!clienteExiste)
                return NotFound();

            if (!User.EhOCliente(id))
                return Forbid();

            // Only active addresses are listed. Ordering by Principal descending puts the address
            // flagged true first, and the remaining rows follow in whatever order the database
            // returns.
            var enderecos = await _context.EnderecosClientes
                .Where(x => x.ClienteId == id && x.Ativo)
                .OrderByDescending(x => x.Principal)
                .Select(x => new EnderecoClienteDto
                {
                    Id = x.Id,
                    Nome = x.Nome,
                    Rua = x.Rua,
                    Numero = x.Numero,
                    Bairro = x.Bairro,
                    Cidade = x.Cidade,
                    Estado = x.Estado,
                    CEP = x.CEP,
                    Principal = x.Principal
                })
                .ToListAsync();

            return Ok(enderecos);
        }

        // ==========================================
        // ATUALIZAR CLIENTE
        // ==========================================
        [HttpPut("{id}")]
        public async Task<IActionResult> AtualizarCliente(
            int id,
            ClienteUpdateDto dto)
        {
            // FindAsync looks up the primary key and returns an entity already tracked by this
            // context before it queries the database.
            var cliente = await _context.Clientes
                .FindAsync(id);

            if (cliente == null)
                return NotFound();

            if (!User.EhOCliente(id))
                return Forbid();

            // Email and CPF are not touched here, so this endpoint cannot change them. Apelido
            // follows the same fallback to Nome as registration.
            cliente.Nome = dto.Nome.Trim();
            cliente.Sobrenome = dto.Sobrenome.Trim();
            cliente.Apelido = string.IsNullOrWhiteSpace(dto.Apelido)
                ? dto.Nome.Trim()
                : dto.Apelido.Trim();

            cliente.WhatsApp = dto.WhatsApp.Trim();

            cliente.UltimaAlteracao = DateTime.Now;

            // A blank or missing NovaSenha leaves the existing hash unchanged. Any other value
            // replaces it with a fresh BCrypt hash.
            if (!string.IsNullOrWhiteSpace(dto.NovaSenha))
            {
                cliente.SenhaHash = BCrypt.Net.BCrypt.HashPassword(dto.NovaSenha);
            }

            await _context.SaveChangesAsync();

            return Ok();
        }

        // ==========================================
        // CADASTRAR ENDEREÇO
        // ==========================================
        [HttpPost("enderecos")]
        public async Task<IActionResult> CadastrarEndereco(EnderecoClienteCadastroDto dto)
        {
            // The owner comes from the body's ClienteId rather than the route, so the ownership
            // check runs against the client looked up here.
            var cliente = await _context.Clientes
                .FirstOrDefaultAsync(x => x.Id == dto.ClienteId);

            if (cliente == null)
                return NotFound("Cliente não encontrado.");

            if (!User.EhOCliente(cliente.Id))
                return Forbid();

            // Se for principal, desmarca os outros
            if (dto.Principal)
            {
                // This loads all of the client's addresses, inactive ones included, and clears
                // their Principal flag. The new principal address is inserted afterwards, and all
                // changes are written in the single SaveChangesAsync below.
                var enderecosAnteriores = await _context.EnderecosClientes
                    .Where(x => x.ClienteId == dto.ClienteId)
                    .ToListAsync();

                foreach (var endereco in enderecosAnteriores)
                {
                    endereco.Principal = false;
                }
            }

            // When dto.Principal is false, the new address is added without touching the others. A
            // client can therefore end up with no principal address if none was ever flagged.
            var novoEndereco = new EnderecoCliente
            {
                ClienteId = dto.ClienteId,
                Nome = dto.Nome,
                Rua = dto.Rua,
                Numero = dto.Numero,
                Bairro = dto.Bairro,
                Cidade = dto.Cidade,
                Estado = dto.Estado,
                CEP = dto.CEP,
                Latitude = dto.Latitude,
                Longitude = dto.Longitude,
                Principal = dto.Principal,

                CodigoDoMunicipio = dto.CodigoDoMunicipio,
                CodigoDaUF = dto.CodigoDaUF,

                Ativo = true
            };

            _context.EnderecosClientes.Add(novoEndereco);

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem = "Endereço cadastrado com sucesso."
            });
        }

        // ==========================================
        // DEFINIR ENDEREÇO PRINCIPAL
        // ==========================================
        [HttpPut("enderecos/{id}/principal")]
        public async Task<IActionResult> DefinirPrincipal(int id)
        {
            // The address is fetched first so its ClienteId can drive the ownership check. The
            // route only carries the address id.
            var endereco = await _context.EnderecosClientes
                .FirstOrDefaultAsync(x => x.Id == id);

            if (endereco == null)
                return NotFound("Endereço não encontrado.");

            if (!User.EhOCliente(endereco.ClienteId))
                return Forbid();

            // Remove principal dos outros
            var outros = await _context.EnderecosClientes
                .Where(x => x.ClienteId == endereco.ClienteId)
                .ToListAsync();

            // The list includes the chosen address itself, since it belongs to the same client.
            // The loop sets it to false along with the others, so the assignment after the loop
            // must come last. Reversing the order would leave the client with no principal
            // address.
            foreach (var item in outros)
            {
                item.Principal = false;
            }

            // Define o principal
            endereco.Principal = true;

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem = "Endereço principal atualizado."
            });
        }

        // ==========================================
        // INATIVAR ENDEREÇO
        // ==========================================
        [HttpPut("enderecos/{id}/inativar")]
        public async Task<IActionResult> InativarEndereco(int id)
        {
            // This is a soft removal: the row stays and Principal is left as it was.
            // ObterEnderecos hides the address through its Ativo filter.
            var endereco = await _context.EnderecosClientes
                .FirstOrDefaultAsync(x => x.Id == id);

            if (endereco == null)
                return NotFound("Endereço não encontrado.");

            if (!User.EhOCliente(endereco.ClienteId))
                return Forbid();

            endereco.Ativo = false;

            await _context.SaveChangesAsync();

            return Ok(new
            {
                mensagem = "Endereço inativado com sucesso."
            });
        }

        /// <summary>
        /// Builds a signed JWT and the login response. The Jwt:Key setting is turned into ASCII
        /// bytes and used as an HMAC-SHA256 key. If the setting is absent, GetBytes receives null
        /// and throws.
        /// </summary>
        private ClienteLoginRespostaDto GerarLoginResposta(Cliente cliente)
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            var chave = Encoding.ASCII.GetBytes(
                _configuration["Jwt:Key"]!
            );

            // The token carries the client Id as NameIdentifier, plus Nome and Email. It expires 7
            // days after creation, measured in UTC, unlike the local DateTime.Now values stored on
            // the entity.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
            new Claim(
                ClaimTypes.NameIdentifier,
                cliente.Id.ToString()
            ),

            new Claim(
                ClaimTypes.Name,
                cliente.Nome
            ),

            new Claim(
                ClaimTypes.Email,
                cliente.Email
            )
        }),

                Expires = DateTime.UtcNow.AddDays(7),

                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(chave),
                    SecurityAlgorithms.HmacSha256Signature
                )
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);

            // The response's Nome field is filled from Apelido, while the token's Name claim holds
            // Nome. Callers reading one or the other may therefore see different names.
            return new ClienteLoginRespostaDto
            {
                ClienteId = cliente.Id,

                Nome = cliente.Apelido,
                Apelido = cliente.Apelido,
                Email = cliente.Email,

                Token = tokenHandler.WriteToken(token)
            };
        }
    }
}
