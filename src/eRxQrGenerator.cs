/*
 * Converts text into PNG QR code images through the native libqrencode library. Generate first
 * makes sure the license status and native libraries are ready. It then maps variant kanji to
 * standard forms, replaces anything Shift_JIS cannot hold with a filled square, and encodes the
 * result as Shift_JIS bytes. It tries one symbol at the configured Version and falls back to a
 * structured-append list when the library needs a larger version. Each native symbol is drawn onto
 * a bitmap with a four-module quiet zone, plus a bottom text band in trial mode, and saved as PNG
 * bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace eRxQRCodeGenerator
{
    public class eRxQrGenerator
    {
        public class QrResult
        {
            public List<byte[]> Images { get; set; } = new List<byte[]>();
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// This is a plain static flag. NativeDllLoader keeps its own lock-protected flag, so a
        /// repeated call into it simply returns.
        /// </summary>
        private static bool _nativeInitialized = false;

        /// <summary>
        /// Created lazily by ShiftJisStrict after the static constructor has registered the
        /// code-pages provider, which code page 932 requires on .NET Core and later.
        /// </summary>
        private static Encoding _shiftJisStrict;

        private const char ReplacementChar = '■';

        /// <summary>
        /// Applied before encoding, one pair at a time, so each variant becomes its standard form;
        /// for example 髙 becomes 高 and 邊 becomes 辺.
        /// </summary>
        private static readonly Dictionary<string, string> ItaiToStandard = new()
        {
            { "髙", "高" },
            { "﨑", "崎" }, { "嵜", "崎" }, { "㟢", "崎" },
            { "𠮷", "吉" },
            { "邉", "辺" }, { "邊", "辺" },
            { "栁", "柳" },
            { "冨", "富" },
            { "濵", "浜" }, { "濱", "浜" },
            { "櫻", "桜" },
            { "壽", "寿" },
            { "嶋", "島" }, { "嶌", "島" },
            { "峯", "峰" },
            { "德", "徳" },
            { "國", "国" },
            { "圓", "円" },
            { "齋", "斎" }, { "齊", "斉" },
        };

        /// <summary>
        /// Mirrors the leading fields of libqrencode's QRcode struct; only version, width and the
        /// module data pointer are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct QRCodeData
        {
            public int version;
            public int width;
            public IntPtr data;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct QRCodeList
        {
            public IntPtr code;
            public IntPtr next;
        }


        [DllImport("libqrencode-3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QRcode_encodeData(int size, byte[] data, int version, int level);

        [DllImport("libqrencode-3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QRcode_encodeDataStructured(
            int size,
            byte[] data,
            int version,
            int level);

        [DllImport("libqrencode-3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QRcode_free(IntPtr qrCode);

        [DllImport("libqrencode-3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QRcode_List_free(IntPtr list);

        static eRxQrGenerator()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Exception fallbacks make GetBytes throw instead of substituting a character, and
        /// CanEncodeInShiftJis relies on that to detect unsupported text.
        /// </summary>
        private static Encoding ShiftJisStrict =>
            _shiftJisStrict ??= Encoding.GetEncoding(
                932,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback
            );

        public int Version { get; set; } = 11; // 11はJAHISレセQRで一般的

        public int ErrorLevel { get; set; } = 0; // 0 固定（Lのみ）

        /// <summary>
        /// Pixel width of one module. A version 11 symbol is 61 modules wide, so with the quiet
        /// zone the image is (61 + 8) × 3 = 207 pixels square when there is no trial band.
        /// </summary>
        public int ModuleSize { get; set; } = 3;

        /// <summary>
        /// Turns prescription text into PNG images: one symbol of Version when the data fits,
        /// otherwise a structured-append series. Failures come back in ErrorMessage.
        /// </summary>
        public QrResult Generate(string text)
        {
            var result = new QrResult();
            try
            {
                LicenseManager.Initialize();

                if (!_nativeInitialized)
                {
                    NativeDllLoader.Initialize();
                    _nativeInitialized = true;
                }

                byte[] data = ShiftJisStrict.GetBytes(NormalizeForJahis(text));

                // libqrencodeは収まらないとバージョンを自動で上げるため、上がったら分割に回す
                IntPtr qrPtr = QRcode_encodeData(data.Length, data, Version, ErrorLevel);
                if (qrPtr != IntPtr.Zero)
                {
                    try
                    {
                        // A returned version above Version means the data did not fit at the
                        // requested size. For example, with Version 11 a version 13 result is
                        // freed without being rendered, and control moves on to the split path.
                        if (Marshal.PtrToStructure<QRCodeData>(qrPtr).version <= Version)
                        {
                            result.Images.Add(RenderPng(qrPtr));
                            return result;
                        }
                    }
                    finally
                    {
                        // Frees the symbol on both paths, after RenderPng has already copied its
                        // modules.
                        QRcode_free(qrPtr);
                    }
                }

                // 構造的連接（複数シンボルに分割）
                IntPtr list = QRcode_encodeDataStructured(data.Length, data, Version, ErrorLevel);
                // A null list ends with an error message and no images rather than an exception.
                if (list == IntPtr.Zero)
                {
                    result.ErrorMessage = "QRコードの生成に失敗しました。";
                    return result;
                }

                try
                {
                    // Symbols are rendered in list order, which is the order of the
                    // structured-append sequence.
                    for (IntPtr entry = list; entry != IntPtr.Zero;)
                    {
                        var node = Marshal.PtrToStructure<QRCodeList>(entry);
                        result.Images.Add(RenderPng(node.code));
                        entry = node.next;
                    }
                }
                finally
                {
                    QRcode_List_free(list);
                }
            }
            catch (Exception ex)
            {
                // Clearing Images means any failure, including one partway through a split,
                // returns no partial set.
                result.Images.Clear();
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        private byte[] RenderPng(IntPtr qrPtr)
        {
            using var bmp = Render(qrPtr, ModuleSize);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        private string NormalizeForJahis(string input)
        {
            // 統合（Unicode → JIS寄り）
            foreach (var pair in ItaiToStandard)
                input = input.Replace(pair.Key, pair.Value);

            var sb = new StringBuilder();

            // Enumerating runes keeps surrogate pairs together, so a character outside the BMP is
            // tested as one unit and, if needed, replaced by a single ■ rather than two.
            foreach (Rune r in input.EnumerateRunes())
            {
                string s = r.ToString();

                if (CanEncodeInShiftJis(s))
                {
                    sb.Append(s);
                }
                else
                {
                    sb.Append(ReplacementChar);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tests by encoding and catching the fallback exception; any other exception type
        /// propagates to the catch in Generate.
        /// </summary>
        private static bool CanEncodeInShiftJis(string s)
        {
            try
            {
                ShiftJisStrict.GetBytes(s);
                return true;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
        }

        private Bitmap Render(IntPtr qrPtr, int moduleSize)
        {
            // QRCodeData構造体をそのままマーシャリング
            var qr = Marshal.PtrToStructure<QRCodeData>(qrPtr);

            // データビット部分のサイズ
            int dataSize = qr.width;

            const int quietZone = 4; //エラー送信防止のため
            int textMargin = 0;
            // Trial mode adds six module rows below the code for the watermark text, while the
            // quiet zone stays four modules on every side.
            if (LicenseManager.Status == LicenseStatus.Trial)
            {
                textMargin = 6;
            }

            // 全体のサイズ計算
            int bmpWidth = (dataSize + quietZone * 2) * moduleSize;
            int bmpHeight = (dataSize + quietZone * 2 + textMargin) * moduleSize;

            var bmp = new Bitmap(bmpWidth, bmpHeight);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);

                // データ部分のビットを読み取り
                int totalSize = dataSize * dataSize;
                byte[] bits = new byte[totalSize];
                // Copies width × width bytes, one per module, out of native memory; this has to
                // happen before QRcode_free releases the symbol.
                Marshal.Copy(qr.data, bits, 0, totalSize);

                // QRビットマップを描画
                for (int y = 0; y < dataSize; y++)
                {
                    for (int x = 0; x < dataSize; x++)
                    {
                        // libqrencode packs several flags into each module byte, and bit 0 alone
                        // marks a dark module.
                        bool dark = (bits[y * dataSize + x] & 1) == 1;
                        if (dark)
                        {
                            g.FillRectangle(
                                Brushes.Black,
                                (x + quietZone) * moduleSize,
                                (y + quietZone) * moduleSize,
                                moduleSize,
                                moduleSize);
                        }
                    }
                }

                // 試用版テキスト描画
                if (LicenseManager.Status == LicenseStatus.Trial)
                {
                    DrawTrialText(g, dataSize, quietZone, textMargin, moduleSize, bmpWidth, bmpHeight);
                }
            }

            return bmp;
        }

        private void DrawTrialText(
            Graphics g,
            int qrSize,
            int quietZone,
            int textMargin,
            int moduleSize,
            int bmpWidth,
            int bmpHeight)
        {
            // The font size is three times the module size in the font's default unit, so a
            // ModuleSize of 3 gives 9. The text is centered horizontally and sits 2 pixels above
            // the bottom edge.
            using var font = new Font("MS UI Gothic", moduleSize * 3, FontStyle.Bold);
            using var brush = new SolidBrush(Color.Black);

            var text = "試用版";
            var textSize = g.MeasureString(text, font);

            // 下端の余白部分に中央配置
            float x = (bmpWidth - textSize.Width) / 2;
            float bottomMargin = 2;
            float y = bmpHeight - textSize.Height - bottomMargin;

            g.DrawString(text, font, brush, x, y);
        }
    }
}
