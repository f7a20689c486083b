// Stand-in helper: draws a payment text as a QR code PNG for the PagBank and Asaas stand-ins.
using QRCoder;

namespace CalsaLor.Stubs;

public static class QrCodePng
{
    public static byte[] Desenhar(string texto)
    {
        using var gerador = new QRCodeGenerator();
        using var dados = gerador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(dados).GetGraphic(6);
    }
}
