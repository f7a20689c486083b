using System.Net;
using System.Net.Mail;

namespace CalsaLor.Services;

/// <summary>
/// Sends plain-text e-mail through the SMTP server of the "Email" settings.
/// </summary>
public class EmailService
{
    private readonly IConfiguration _configuration;

    public EmailService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task EnviarAsync(string para, string assunto, string corpo)
    {
        var secao = _configuration.GetSection("Email");

        using var mensagem = new MailMessage(secao["Remetente"]!, para, assunto, corpo)
        {
            BodyTransferEncoding = System.Net.Mime.TransferEncoding.EightBit
        };

        using var smtp = new SmtpClient(secao["Host"], secao.GetValue<int>("Porta"))
        {
            EnableSsl = secao.GetValue<bool>("UsarSsl")
        };

        if (!string.IsNullOrWhiteSpace(secao["Usuario"]))
            smtp.Credentials = new NetworkCredential(secao["Usuario"], secao["Senha"]);

        await smtp.SendMailAsync(mensagem);
    }
}
