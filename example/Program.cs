// 使い方: dotnet run --project example -- 処方箋テキストファイル
using System;
using System.IO;
using eRxQRCodeGenerator;

// Reads the prescription text file named by the first argument and writes each QR image as
// qr1.png, qr2.png and so on, or prints the error and returns 1.
var result = new eRxQrGenerator().Generate(File.ReadAllText(args[0]));
if (result.ErrorMessage != null)
{
    Console.Error.WriteLine(result.ErrorMessage);
    return 1;
}

for (int i = 0; i < result.Images.Count; i++)
    File.WriteAllBytes($"qr{i + 1}.png", result.Images[i]);

Console.WriteLine($"{result.Images.Count} 枚のQRコードを書き出しました。");
return 0;
