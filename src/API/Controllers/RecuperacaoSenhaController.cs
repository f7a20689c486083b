/*
 * Runs a two-step password reset through RecuperacoesSenha rows. The base POST finds the customer
 * by email, switches off their pending tokens, stores a new 30-minute token and emails it. The
 * redefinir POST finds the token, checks it, writes a new hash onto the customer and marks the
 * token spent. Whether a token can still be redeemed depends on its Ativo, Utilizado and
 * DataExpiracao fields.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CalsaLor.API.Data;
using CalsaLor.API.DTOs;
using CalsaLor.API.Entities;
using CalsaLor.Services;

namespace CalsaLor.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class RecuperacaoSenhaController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly EmailService _emailService;

    public RecuperacaoSenhaController(
        AppDbContext context,
        EmailService emailService)
    {
        _context = context;
        _emailService = emailService;
    }

    /// <summary>
    /// Gives the same reply for unknown and known emails, so the response does not show which
    /// emails have accounts.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SolicitarRecuperacao(
        RecuperacaoSenhaSolicitarDto dto)
    {
        var cliente = await _context.Clientes
            .FirstOrDefaultAsync(x => x.Email == dto.Email);

        if (cliente == null)
        {
            return Ok(new
            {
                mensagem = "Se existir uma conta com este e-mail, enviaremos as instruções para recuperação da senha."
            });
        }

        // Invalida tokens anteriores
        var tokensAntigos = await _context.RecuperacoesSenha
            .Where(x => x.ClienteId == cliente.Id
                        && x.Ativo
                        && !x.Utilizado)
            .ToListAsync();

        // Only active, unused tokens are switched off; they are saved together with the new token
        // by the single SaveChangesAsync below.
        foreach (var token in tokensAntigos)
        {
            token.Ativo = false;
        }

        // Gera token
        var tokenGerado =
            Guid.NewGuid().ToString("N");

        // Format "N" yields 32 hex digits without hyphens, so the token goes into the query string
        // as is; expiry is local time plus 30 minutes.
        var recuperacao =
            new RecuperacaoSenha
            {
                ClienteId = cliente.Id,
                Token = tokenGerado,
                DataCriacao = DateTime.Now,
                DataExpiracao = DateTime.Now.AddMinutes(30),
                Utilizado = false,
                Ativo = true,
                IpSolicitacao =
                    HttpContext.Connection
                        .RemoteIpAddress?.ToString()
            };

        _context.RecuperacoesSenha.Add(recuperacao);

        // Saved before sending, so the token exists when the link is clicked; a failed send is
        // caught and ignored, leaving the token stored and the reply unchanged.
        await _context.SaveChangesAsync();

        // Envia e-mail
        try
        {
            await _emailService.EnviarAsync(
                cliente.Email,
                "Recuperação de Senha - CalsaLor",
                $@"Olá {(string.IsNullOrWhiteSpace(cliente.Apelido) ? cliente.Nome : cliente.Apelido)}!

Recebemos uma solicitação para redefinir sua senha.

Clique no link abaixo:

https://app.example/resetar-senha?token={tokenGerado}

Este link expira em 30 minutos.

Caso você não tenha solicitado esta alteração, basta ignorar este e-mail.

Equipe CalsaLor 🍻");
        }
        catch
        {
        }

        return Ok(new
        {
            mensagem =
                "Se existir uma conta com este e-mail, enviaremos as instruções para recuperação da senha."
        });
    }

    [HttpPost("redefinir")]
    public async Task<IActionResult> RedefinirSenha(
        RecuperacaoSenhaAlterarDto dto)
    {
        // Cliente is loaded with the token because the new hash is written onto it below.
        var recuperacao =
            await _context.RecuperacoesSenha
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.Token == dto.Token);

        // Password checks run before token checks, so a mismatch or a short password is reported
        // even for an unknown token.
        if (dto.NovaSenha != dto.ConfirmarSenha)
            return BadRequest("As senhas não conferem.");

        if (dto.NovaSenha.Length < 6)
            return BadRequest("A senha deve possuir pelo menos 6 caracteres.");

        if (recuperacao == null)
            return BadRequest("Token inválido.");

        if (!recuperacao.Ativo)
            return BadRequest("Este link não é mais válido.");

        if (recuperacao.Utilizado)
            return BadRequest("Este link já foi utilizado.");

        // Rejected only when the expiry is earlier than now, so the exact expiry instant still
        // passes.
        if (recuperacao.DataExpiracao < DateTime.Now)
            return BadRequest("Este link expirou.");

        // BCrypt generates a salt and embeds it in the returned hash string.
        recuperacao.Cliente.SenhaHash =
            BCrypt.Net.BCrypt
                .HashPassword(dto.NovaSenha);

        recuperacao.Cliente.UltimaAlteracao =
            DateTime.Now;

        recuperacao.Utilizado = true;
        // With Ativo false, any reuse fails at the Ativo check before the Utilizado check is
        // reached.
        recuperacao.Ativo = false;

        await _context.SaveChangesAsync();

        return Ok(new
        {
            mensagem = "Senha alterada com sucesso."
        });
    }
}
