/*
 * Manages a client's delivery addresses through REST endpoints that register, list, update and
 * soft-delete them. Each action first checks that the client or address exists, then checks the
 * caller with User.EhOCliente for that client, and only then touches data. Registration and update
 * geocode the address through GeolocalizacaoService. An update that changes a location field also
 * asks DistanciaService to invalidate what it holds for that address. Actions that set Principal
 * first clear it on the client's other addresses, and each request commits with a single
 * SaveChangesAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.API.Helpers;
using CalsaLor.API.Services;

namespace CalsaLor.API.Controllers;

/// <summary>
/// Routes resolve under api/EnderecosClientes, and the Authorize attribute requires an
/// authenticated caller on every action. Ownership of the client is checked separately inside each
/// action.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class EnderecosClientesController : ControllerBase
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Geocoder shared by Cadastrar and Atualizar; a null result means no coordinates were found.
    /// </summary>
    private readonly GeolocalizacaoService _geoService;
    private readonly DistanciaService _distanciaService;

    public EnderecosClientesController(
        AppDbContext context,
        GeolocalizacaoService geoService,
        DistanciaService distanciaService)
    {
        _context = context;
        _geoService = geoService;
        _distanciaService = distanciaService;
    }

    /// <summary>
    /// Creates an address for dto.ClienteId and returns its new Id with the stored coordinates.
    /// Existence is checked before ownership, so an unknown client gets 404 and a known client that
    /// fails EhOCliente gets 403.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Cadastrar(EnderecoClienteCadastroDto dto)
    {
        var clienteExiste = await _context.Clientes
            .AnyAsync(x => x.Id == dto.ClienteId);

        if (!clienteExiste)
        {
            return NotFound("Cliente não encontrado.");
        }

        if (!User.EhOCliente(dto.ClienteId))
        {
            return Forbid();
        }

        // A client with no active address gets the new one as principal even if the request sent
        // Principal false, so a first address always becomes principal.
        var possuiEndereco = await _context.EnderecosClientes
            .AnyAsync(x => x.ClienteId == dto.ClienteId && x.Ativo);

        if (!possuiEndereco)
        {
            dto.Principal = true;
        }

        // Clears the flag on every address of the client, inactive ones included, so the new entry
        // is the only principal once saved. These changes are committed by the same
        // SaveChangesAsync as the insert.
        if (dto.Principal)
        {
            var enderecos = await _context.EnderecosClientes
                .Where(x => x.ClienteId == dto.ClienteId)
                .ToListAsync();

            foreach (var item in enderecos)
            {
                item.Principal = false;
            }
        }

        // Coordinates stay 0,0 when geocoding returns null, so the address is still saved without
        // a location.
        decimal latitude = 0;
        decimal longitude = 0;

        var coordenadas = await _geoService.ObterCoordenadas(
            dto.Rua,
            dto.Numero,
            dto.Cidade,
            dto.Estado,
            dto.CEP);

        if (coordenadas != null)
        {
            latitude = coordenadas.Value.Latitude;
            longitude = coordenadas.Value.Longitude;
        }

        var endereco = new EnderecoCliente
        {
            ClienteId = dto.ClienteId,
            Nome = dto.Nome,
            Rua = dto.Rua,
            Numero = dto.Numero,
            Complemento = dto.Complemento,
            Bairro = dto.Bairro,
            Cidade = dto.Cidade,
            Estado = dto.Estado,
            CEP = dto.CEP,
            Principal = dto.Principal,
            CodigoDoMunicipio = dto.CodigoDoMunicipio,
            CodigoDaUF = dto.CodigoDaUF,
            Latitude = latitude,
            Longitude = longitude
        };

        _context.EnderecosClientes.Add(endereco);

        // This one save commits the cleared Principal flags and the new row together, and it fills
        // endereco.Id before the response is built.
        await _context.SaveChangesAsync();

        return Ok(new
        {
            endereco.Id,
            endereco.Latitude,
            endereco.Longitude
        });
    }

    /// <summary>
    /// Lists only active addresses, principal first (true sorts above false in descending order),
    /// then alphabetically by Nome.
    /// </summary>
    [HttpGet("cliente/{clienteId}")]
    public async Task<IActionResult> ObterPorCliente(int clienteId)
    {
        var clienteExiste = await _context.Clientes
            .AnyAsync(x => x.Id == clienteId);

        if (!clienteExiste)
        {
            return NotFound("Cliente não encontrado.");
        }

        if (!User.EhOCliente(clienteId))
        {
            return Forbid();
        }

        var enderecos = await _context.EnderecosClientes
            .Where(x => x.ClienteId == clienteId && x.Ativo)
            .OrderByDescending(x => x.Principal)
            .ThenBy(x => x.Nome)
            .Select(x => new EnderecoClienteDto
            {
                Id = x.Id,
                Nome = x.Nome,
                Rua = x.Rua,
                Numero = x.Numero,
                Complemento = x.Complemento,
                Bairro = x.Bairro,
                Cidade = x.Cidade,
                Estado = x.Estado,
                CEP = x.CEP,
                Latitude = x.Latitude,
                Longitude = x.Longitude,
                Principal = x.Principal
            })
            .ToListAsync();

        return Ok(enderecos);
    }

    /// <summary>
    /// Overwrites every editable field of the address. The lookup ignores Ativo, so a soft-deleted
    /// address can still be updated here.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> Atualizar(int id, EnderecoClienteUpdateDto dto)
    {
        var endereco = await _context.EnderecosClientes
            .FirstOrDefaultAsync(x => x.Id == id);

        if (endereco == null)
        {
            return NotFound("Endereço não encontrado.");
        }

        if (!User.EhOCliente(endereco.ClienteId))
        {
            return Forbid();
        }

        // Computed before the fields are overwritten. Nome, Principal and the municipality and UF
        // codes are left out, so changing only those does not count as a location change.
        var enderecoMudou =
            endereco.Rua != dto.Rua ||
            endereco.Numero != dto.Numero ||
            endereco.Complemento != dto.Complemento ||
            endereco.Bairro != dto.Bairro ||
            endereco.Cidade != dto.Cidade ||
            endereco.Estado != dto.Estado ||
            endereco.CEP != dto.CEP;

        // Only the client's other addresses are cleared. Sending Principal false simply clears
        // this address's flag without promoting another.
        if (dto.Principal)
        {
            var enderecos = await _context.EnderecosClientes
                .Where(x => x.ClienteId == endereco.ClienteId && x.Id != endereco.Id)
                .ToListAsync();

            foreach (var item in enderecos)
            {
                item.Principal = false;
            }
        }

        endereco.Nome = dto.Nome;
        endereco.Rua = dto.Rua;
        endereco.Numero = dto.Numero;
        endereco.Complemento = dto.Complemento;
        endereco.Bairro = dto.Bairro;
        endereco.Cidade = dto.Cidade;
        endereco.Estado = dto.Estado;
        endereco.CEP = dto.CEP;
        endereco.Principal = dto.Principal;
        endereco.CodigoDoMunicipio = dto.CodigoDoMunicipio;
        endereco.CodigoDaUF = dto.CodigoDaUF;

        // Geocodes on every update, even when the location is unchanged. If the geocoder returns
        // null, the previous coordinates are kept instead of being reset to zero.
        var coordenadas = await _geoService.ObterCoordenadas(
            dto.Rua,
            dto.Numero,
            dto.Cidade,
            dto.Estado,
            dto.CEP);

        if (coordenadas != null)
        {
            endereco.Latitude = coordenadas.Value.Latitude;
            endereco.Longitude = coordenadas.Value.Longitude;
        }

        // Invalidation runs before the save and is keyed by the address Id.
        if (enderecoMudou)
        {
            await _distanciaService.InvalidarPorEnderecoAsync(endereco.Id);
        }

        await _context.SaveChangesAsync();

        return Ok(new
        {
            mensagem = "Endereço atualizado com sucesso."
        });
    }

    /// <summary>
    /// Soft-deletes by setting Ativo to false; an address that is already inactive returns 404.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Excluir(int id)
    {
        var endereco = await _context.EnderecosClientes
            .FirstOrDefaultAsync(x => x.Id == id && x.Ativo);

        if (endereco == null)
        {
            return NotFound("Endereço não encontrado.");
        }

        if (!User.EhOCliente(endereco.ClienteId))
        {
            return Forbid();
        }

        var enderecosCliente = await _context.EnderecosClientes
            .Where(x => x.ClienteId == endereco.ClienteId && x.Ativo)
            .ToListAsync();

        // Refuses to remove the last active address: with one active address Count is 1 and the
        // request gets 400.
        if (enderecosCliente.Count <= 1)
        {
            return BadRequest("O cliente deve possuir pelo menos um endereço ativo.");
        }

        endereco.Ativo = false;

        // When the principal is removed, the first other active address in the unordered list
        // becomes principal, and the removed one loses the flag.
        if (endereco.Principal)
        {
            var outroEndereco = enderecosCliente
                .FirstOrDefault(x => x.Id != endereco.Id);

            if (outroEndereco != null)
            {
                outroEndereco.Principal = true;
                endereco.Principal = false;
            }
        }

        await _context.SaveChangesAsync();

        return Ok(new
        {
            mensagem = "Endereço removido com sucesso."
        });
    }
}
