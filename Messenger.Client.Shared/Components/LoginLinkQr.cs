using QRCoder;

namespace Messenger.Client.Shared.Components;

/// <summary>A QR code of a sign-in link, as a data: URI for an img tag.</summary>
public static class LoginLinkQr
{
    public static string DataUri(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var svg = new SvgQRCode(data).GetGraphic(4);
        return "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
    }
}
