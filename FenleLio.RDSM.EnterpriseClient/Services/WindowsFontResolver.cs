using System.IO;
using PdfSharp.Fonts;

namespace FenleLio.RDSM.EnterpriseClient.Services;

/// <summary>Gives PDFsharp the Arial faces the exports use, from the Windows fonts folder.</summary>
public class WindowsFontResolver : IFontResolver
{
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(isBold ? "Arial#Bold" : "Arial#Regular");

    public byte[]? GetFont(string faceName) =>
        File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            faceName == "Arial#Bold" ? "arialbd.ttf" : "arial.ttf"));
}
