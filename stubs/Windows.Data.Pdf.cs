// Stands in for the Windows Runtime's Windows.Data.Pdf, which Linux lacks: Debian's poppler-utils read
// the document with pdfinfo and render its pages with pdftoppm.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly PdfPage[] pages;

    private PdfDocument(PdfPage[] pages) => this.pages = pages;

    public uint PageCount => (uint)pages.Length;

    public PdfPage GetPage(uint index) => pages[index];

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
    {
        byte[] info;
        try
        {
            // A last page past the end makes pdfinfo list the size of every page.
            info = await DebianTool.RunAsync("pdfinfo", null, "-f", "1", "-l", $"{int.MaxValue}", file.Path);
        }
        catch (IOException e) when (e.Message.Contains("Incorrect password"))
        {
            // The Windows API reports a password-protected document with this HRESULT.
            throw new IOException(e.Message, unchecked((int)0x8007052B));
        }
        var sizes = Regex.Matches(Encoding.UTF8.GetString(info), @"^Page +(\d+) size: +([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline);
        return new([.. sizes.Select(match => new PdfPage(
            file.Path,
            match.Groups[1].Value,
            new Size(Units(match.Groups[2].Value), Units(match.Groups[3].Value))))]);
    }

    // pdfinfo gives points, 72 to the inch; the Windows API gives 96-DPI units.
    private static double Units(string points) => double.Parse(points, CultureInfo.InvariantCulture) * 96 / 72;
}

public sealed class PdfPage : IDisposable
{
    private readonly string path;
    private readonly string number;

    internal PdfPage(string path, string number, Size size)
    {
        this.path = path;
        this.number = number;
        Size = size;
    }

    public Size Size { get; }

    public async Task RenderToStreamAsync(Stream stream, PdfPageRenderOptions options)
    {
        var png = await DebianTool.RunAsync(
            "pdftoppm", null, "-png", "-f", number, "-l", number,
            "-scale-to-x", $"{options.DestinationWidth}", "-scale-to-y", $"{options.DestinationHeight}", path);
        await stream.WriteAsync(png);
    }

    // Each render is a pdftoppm run of its own, so the page holds nothing open.
    public void Dispose()
    {
    }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }

    public uint DestinationHeight { get; set; }
}
