// Stands in for the Windows Runtime's Windows.Globalization, which Linux lacks: a language is only its
// tag, which the OcrEngine stand-in maps to the language data of Debian's tesseract-ocr.
namespace Windows.Globalization;

public sealed class Language
{
    public Language(string languageTag) => LanguageTag = languageTag;

    public string LanguageTag { get; }
}
