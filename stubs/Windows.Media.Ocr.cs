// Stands in for the Windows Runtime's Windows.Media.Ocr, which Linux lacks: Debian's tesseract-ocr
// recognises the text, with the languages whose data is installed.
using System.Globalization;
using System.Text;
using SkiaSharp;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    // Tesseract's language codes and their Windows tags; other data, such as osd, is no language.
    private static readonly Dictionary<string, string> Tags = new()
    {
        ["eng"] = "en-US",
        ["chi_sim"] = "zh-Hans",
        ["chi_tra"] = "zh-Hant",
    };

    private readonly string code;

    private OcrEngine(string code) => this.code = code;

    // The largest side that tesseract accepts.
    public static uint MaxImageDimension => 32767;

    public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
        InstalledCodes().Select(static code => new Language(Tags[code])).ToArray();

    public static OcrEngine? TryCreateFromLanguage(Language language)
    {
        var code = InstalledCodes().FirstOrDefault(code =>
            Tags[code].Equals(language.LanguageTag, StringComparison.OrdinalIgnoreCase) ||
            Tags[code].StartsWith(language.LanguageTag + "-", StringComparison.OrdinalIgnoreCase));
        return code is null ? null : new(code);
    }

    private static IEnumerable<string> InstalledCodes()
    {
        // The listing's first line names the data folder; each line after it is one language code.
        var listing = DebianTool.RunAsync("tesseract", null, "--list-langs").GetAwaiter().GetResult();
        return Encoding.UTF8.GetString(listing)
            .Split('\n', StringSplitOptions.TrimEntries)
            .Skip(1)
            .Where(Tags.ContainsKey);
    }

    public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        using var png = bitmap.Bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var tsv = await DebianTool.RunAsync("tesseract", png.ToArray(), "stdin", "stdout", "-l", code, "tsv");
        // The columns are level, page, block, paragraph, line, word, left, top, width, height,
        // confidence and text; level 5 rows are words, and tesseract lists them in reading order.
        var lines = Encoding.UTF8.GetString(tsv)
            .Split('\n')
            .Select(static row => row.Split('\t'))
            .Where(static cells => cells.Length == 12 && cells[0] == "5" && !string.IsNullOrWhiteSpace(cells[11]))
            .GroupBy(static cells => (cells[2], cells[3], cells[4]))
            .Select(static words => new OcrLine(words
                .Select(static cells => new OcrWord(
                    cells[11],
                    new Rect(Number(cells[6]), Number(cells[7]), Number(cells[8]), Number(cells[9]))))
                .ToArray()))
            .ToArray();
        return new(lines);
    }

    private static double Number(string cell) => int.Parse(cell, CultureInfo.InvariantCulture);
}

public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

    public IReadOnlyList<OcrLine> Lines { get; }

    public string Text => string.Join('\n', Lines.Select(static line => line.Text));
}

public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;

    public IReadOnlyList<OcrWord> Words { get; }

    public string Text => string.Join(' ', Words.Select(static word => word.Text));
}

public sealed class OcrWord
{
    internal OcrWord(string text, Rect boundingRect)
    {
        Text = text;
        BoundingRect = boundingRect;
    }

    public string Text { get; }

    public Rect BoundingRect { get; }
}
