/*
 * Tests eRxQrGenerator.Generate by decoding its PNG output with ZXing and checking size and text:
 * a short prescription gives one symbol, long text gives several that join back exactly, and empty
 * text gives only an error.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using eRxQRCodeGenerator;
using Xunit;
using ZXing;
using ZXing.Common;

public class GeneratorTests
{
    /// <summary>
    /// Copies the pixels into a row-major RGB24 array of three bytes each; in a 207-pixel-wide
    /// image, pixel (2, 1) starts at (207 + 2) × 3 = 627.
    /// </summary>
    private static (int Width, int Height, string Text) Decode(byte[] png)
    {
        using var bmp = new Bitmap(new MemoryStream(png));
        var rgb = new byte[bmp.Width * bmp.Height * 3];
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var c = bmp.GetPixel(x, y);
                int i = (y * bmp.Width + x) * 3;
                (rgb[i], rgb[i + 1], rgb[i + 2]) = (c.R, c.G, c.B);
            }
        var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { CharacterSet = "Shift_JIS" } };
        var decoded = reader.Decode(new RGBLuminanceSource(rgb, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.RGB24));
        return (bmp.Width, bmp.Height, decoded.Text);
    }

    [Fact]
    public void PrescriptionBecomesOneTrialSymbolWithStandardKanji()
    {
        var result = new eRxQrGenerator().Generate("JAHIS10\r\n1,1,1234567,13,1,髙𠮷クリニック\r\n5,1,山田𩸽太郎\r\n");

        Assert.Null(result.ErrorMessage);
        // The expected text has 髙 and 𠮷 as 高 and 吉, and 𩸽 as ■, so Generate's output must carry
        // these substitutes.
        Assert.Equal((207, 225, "JAHIS10\r\n1,1,1234567,13,1,高吉クリニック\r\n5,1,山田■太郎\r\n"), Decode(Assert.Single(result.Images)));
    }

    [Fact]
    public void LongTextBecomesSeriesThatJoinsBack()
    {
        // Sixty lines of 22 characters each, 1,320 in all, long enough that the test requires more
        // than one symbol.
        string text = string.Concat(Enumerable.Range(0, 60).Select(i => $"{i:D4},ABCDEFGHIJKLMNO\r\n"));

        var result = new eRxQrGenerator().Generate(text);

        Assert.Null(result.ErrorMessage);
        Assert.True(result.Images.Count > 1);
        var symbols = result.Images.Select(Decode).ToList();
        Assert.All(symbols, s => Assert.Equal((207, 225), (s.Width, s.Height)));
        // Joining the decoded texts in image order must rebuild the input, so no characters may be
        // lost or reordered between symbols.
        Assert.Equal(text, string.Concat(symbols.Select(s => s.Text)));
    }

    [Fact]
    public void EmptyTextGivesErrorAndNoImages()
    {
        var result = new eRxQrGenerator().Generate("");

        Assert.NotNull(result.ErrorMessage);
        Assert.Empty(result.Images);
    }
}
