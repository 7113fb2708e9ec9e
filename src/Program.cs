/*
 * Runs a line-based JSON request and response loop over standard input and output that does OCR
 * with the Windows OCR engine. Each non-blank input line is parsed as a request. "capabilities"
 * reports the installed recognizer languages and whether a Chinese recognizer can be created.
 * "recognize" decodes an image, or renders each PDF page to a bitmap, then runs OCR and returns
 * the joined text plus line boxes normalized to the page size. Each non-blank line gets exactly
 * one response line with the request id, and failures become error codes without ending the loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

internal static class Program
{
    /// <summary>
    /// Names are camelCase on output and matched case-insensitively on input, and null properties
    /// are dropped, so a success response has no error field and a failure has no payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static async Task Main()
    {
        string? rawRequest;
        while ((rawRequest = await Console.In.ReadLineAsync()) is not null)
        {
            if (string.IsNullOrWhiteSpace(rawRequest))
            {
                continue;
            }
            // Declared outside the try so error responses can echo the id once parsing has
            // succeeded; if deserialization itself throws, the id stays empty.
            var requestId = "";
            try
            {
                var request = JsonSerializer.Deserialize<Request>(rawRequest, Json)
                    ?? throw new HelperException("OCR_PROTOCOL_INVALID", "invalid request");
                requestId = request.Id;
                // Recognize is awaited inside the switch arm, so its exceptions are raised here
                // and reach the catch blocks below.
                object payload = request.Command switch
                {
                    "capabilities" => QueryCapabilities(),
                    "recognize" => await Recognize(request),
                    _ => throw new HelperException("OCR_COMMAND_UNSUPPORTED", "unsupported command"),
                };
                Console.WriteLine(JsonSerializer.Serialize(new Response<object>(request.Id, true, payload, null), Json));
            }
            catch (HelperException e)
            {
                Console.WriteLine(JsonSerializer.Serialize(new Response<object>(requestId, false, null, new(e.Code, e.Message)), Json));
            }
            catch (Exception e)
            {
                // Any other exception, including malformed JSON from the deserializer, becomes
                // OCR_FAILED with its message, and the loop goes on to the next line.
                Console.WriteLine(JsonSerializer.Serialize(new Response<object>(requestId, false, null, new("OCR_FAILED", e.Message)), Json));
            }
        }
    }

    private static Capabilities QueryCapabilities()
    {
        var languages = OcrEngine.AvailableRecognizerLanguages;
        // The exposed list holds every installed tag, deduplicated and sorted ignoring case.
        var exposed = languages
            .Select(static language => language.LanguageTag)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static language => language, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Availability counts only Chinese tags for which an engine can actually be created, not
        // just listed.
        var available = languages.Any(language =>
            IsChineseLanguage(language.LanguageTag) &&
            OcrEngine.TryCreateFromLanguage(language) is not null);
        return new("windows_ocr", available, exposed);
    }

    private static bool IsChineseLanguage(string languageTag)
    {
        // Underscores become hyphens so "zh_CN" also matches; the hyphen check keeps a tag such as
        // "zhx" from matching.
        var normalized = languageTag.Replace('_', '-');
        return normalized.Equals("zh", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("zh-", StringComparison.OrdinalIgnoreCase);
    }

    private static OcrEngine ResolveEngine(string[] languages)
    {
        var requested = languages is null || languages.Length == 0
            ? ["zh-Hans", "en-US"]
            : languages;
        // Only one engine is built, from the first tag starting with "zh", or else the first tag;
        // for ["en-US", "zh-Hant"] that gives zh-Hant.
        var tag = requested.FirstOrDefault(static value => value.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) ?? requested[0];
        try
        {
            if (OcrEngine.TryCreateFromLanguage(new Language(tag)) is { } engine)
            {
                return engine;
            }
        }
        catch
        {
        }

        throw new HelperException("OCR_LANGUAGE_MISSING", "requested OCR language support is not installed");
    }

    private static async Task<OcrPayload> Recognize(Request request)
    {
        if (request.Command != "recognize")
        {
            throw new HelperException("OCR_COMMAND_UNSUPPORTED", "unsupported command");
        }
        var p = request.Params ?? throw new HelperException("OCR_PROTOCOL_INVALID", "recognize params are required");
        // Checked before the file is touched; an image input always yields one page, so the limit
        // only matters for PDFs.
        if (p.MaxPages is < 1 or > 500)
        {
            throw new HelperException("OCR_PAGE_LIMIT", "maxPages must be between 1 and 500");
        }
        if (!File.Exists(p.FilePath))
        {
            throw new HelperException("OCR_FILE_MISSING", "input file does not exist");
        }
        var engine = ResolveEngine(p.Languages);
        var file = await StorageFile.GetFileFromPathAsync(p.FilePath);
        var blocks = new List<TextBlock>();
        var parts = new List<string>();
        var page = 0;
        // page counts the bitmaps actually processed, and each bitmap is disposed after its OCR.
        await foreach (var bitmap in ReadPages(file, p.MaxPages, p.TargetDpi))
        {
            using var owned = bitmap;
            page++;
            var result = await engine.RecognizeAsync(owned);
            parts.Add(result.Text ?? "");
            foreach (var line in result.Lines)
            {
                if (line.Words.Count == 0)
                {
                    continue;
                }
                // A line's box is the union of its word rectangles, divided by the bitmap's pixel
                // size into fractions; a line from x=100 to 300 on a 1000-pixel-wide page gives
                // left 0.1 and width 0.2.
                var left = line.Words.Min(static word => word.BoundingRect.X);
                var top = line.Words.Min(static word => word.BoundingRect.Y);
                var right = line.Words.Max(static word => word.BoundingRect.X + word.BoundingRect.Width);
                var bottom = line.Words.Max(static word => word.BoundingRect.Y + word.BoundingRect.Height);
                blocks.Add(new(
                    line.Text,
                    left / owned.PixelWidth,
                    top / owned.PixelHeight,
                    (right - left) / owned.PixelWidth,
                    (bottom - top) / owned.PixelHeight,
                    0,
                    page));
            }
        }
        // Total normalized box area is averaged per page and capped at 1; Math.Max avoids dividing
        // by zero pages. With two pages whose areas sum to 0.8, coverage is 0.4.
        var coverage = Math.Min(1, blocks.Sum(static b => b.Width * b.Height) / Math.Max(1, page));
        return new(string.Join("\n\n", parts), [.. blocks], 0, page, coverage);
    }

    private static void ValidateImageSize(double width, double height)
    {
        // Each side is limited to the smaller of 8192 and the engine's maximum, and the area to 16
        // million pixels, so 4000x4000 passes but 4001x4000 fails; NaN and infinities are
        // rejected.
        var limit = Math.Min(8192u, OcrEngine.MaxImageDimension);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 ||
            width > limit || height > limit || width * height > 16_000_000.0)
        {
            throw new HelperException("OCR_IMAGE_LIMIT", "OCR image exceeds the platform dimensions or 16 million pixels");
        }
    }

    private static async Task<SoftwareBitmap> DecodeImage(StorageFile file)
    {
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Size is checked from the decoder header before any pixels are decoded.
        ValidateImageSize(decoder.PixelWidth, decoder.PixelHeight);
        return await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied);
    }

    private static async IAsyncEnumerable<SoftwareBitmap> ReadPages(
        StorageFile file,
        int maxPages,
        int targetDpi)
    {
        // Any path not ending in .pdf, ignoring case, is handled as a single image.
        if (!Path.GetExtension(file.Path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            yield return await DecodeImage(file);
            yield break;
        }

        PdfDocument pdf;
        try
        {
            pdf = await PdfDocument.LoadFromFileAsync(file);
        }
        catch (Exception e) when (e.HResult == unchecked((int)0x8007052B))
        {
            throw new HelperException("OCR_ENCRYPTED", "encrypted PDF is not supported");
        }
        // An over-limit PDF is rejected whole rather than cut short.
        if (pdf.PageCount == 0 || pdf.PageCount > maxPages)
        {
            throw new HelperException("OCR_PAGE_LIMIT", "PDF exceeds the OCR page limit");
        }
        // DPI is clamped to 72..300 and divided by 96 because page Size is in 96-per-inch units;
        // at 150 DPI the scale is 1.5625, so an 816-wide page renders at 1275 pixels.
        var scale = Math.Clamp(targetDpi, 72, 300) / 96.0;
        for (uint index = 0; index < pdf.PageCount; index++)
        {
            using var pdfPage = pdf.GetPage(index);
            using var rendered = new InMemoryRandomAccessStream();
            var width = Math.Ceiling(pdfPage.Size.Width * scale);
            var height = Math.Ceiling(pdfPage.Size.Height * scale);
            ValidateImageSize(width, height);
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)width,
                DestinationHeight = (uint)height,
            };
            await pdfPage.RenderToStreamAsync(rendered, options);
            // Rewinds so the decoder reads from the start of what was just rendered.
            rendered.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(rendered);
            // The next page is not rendered until the caller has finished OCR on this one.
            yield return await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
        }
    }
}
