/*
 * Decodes a QR code from an encoded image and returns a subscription string. The image is
 * size-checked from its header before the full decode. It is then flattened onto white to remove
 * transparency and scanned for QR codes only. Text carrying the product protocol prefix is passed
 * to BrowserImport.Parse. Other text must pass MainWindow.LooksLikeSubscription and is returned
 * trimmed. Every rejection throws ProfileException with a localized message.
 */
using Dalneto.Core;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Dalneto.Desktop.Services;

/// <summary>Bounded, local-only QR decoding and Dalneto-specific payload validation.</summary>
public static class QrImport
{
    public const int MaxBytes = 8 * 1024 * 1024;
    public const int MaxPixels = 4_194_304;

    public static string Decode(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaxBytes) throw new ProfileException(L10n.Text("Изображение должно быть меньше 8 МБ."));
        using var encoded = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(encoded);
        // Dimensions come from the codec header, so oversized images are refused without decoding
        // pixels. Each side may reach 4096, but the MaxPixels area limit also applies: 4096x1024
        // passes and 4096x2048 fails.
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0 || codec.Info.Width > 4096 ||
            codec.Info.Height > 4096 || (long)codec.Info.Width * codec.Info.Height > MaxPixels)
            throw new ProfileException(L10n.Text("Не удалось прочитать изображение QR."));
        using var bitmap = SKBitmap.Decode(bytes, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul))
            ?? throw new ProfileException(L10n.Text("Изображение повреждено."));
        var pixels = bitmap.Bytes;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var alpha = pixels[i + 3];
            // Each channel is blended over white. Alpha 0 gives 255, and a black channel at alpha
            // 128 gives (0 + 255*127)/255 = 127.
            for (var channel = 0; channel < 3; channel++) pixels[i + channel] = (byte)((pixels[i + channel] * alpha + 255 * (255 - alpha)) / 255);
            pixels[i + 3] = 255;
        }
        var result = new BarcodeReaderGeneric { AutoRotate = true, Options = new DecodingOptions { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] } }
            .Decode(new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.RGBA32))?.Text;
        // A null result, an empty result, or text longer than 8192 characters all count as no code
        // found.
        if (result is not { Length: > 0 and <= 8192 })
            throw new ProfileException(L10n.Text("QR-код с подпиской не найден."));
        if (result.StartsWith(ProductIdentity.Protocol + ":", StringComparison.OrdinalIgnoreCase))
            return BrowserImport.Parse(result);
        if (!MainWindow.LooksLikeSubscription(result)) throw new ProfileException(L10n.Text("QR-код не содержит поддерживаемую подписку."));
        return result.Trim();
    }
}
