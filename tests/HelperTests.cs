/*
 * Each test starts the built helper as its own dotnet process, writes JSON request lines to its
 * input, closes it, and parses every output line as one JSON answer. Recognize builds recognize
 * requests for files in the test data folder, and AskOne demands exactly one successful answer and
 * returns its result. The tests cover capabilities, image and PDF recognition, language
 * resolution, and the error code that each kind of bad request gets. The capabilities test expects
 * en-US and zh-Hans to be reported as installed.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace OcrHelper.Tests;

public class HelperTests
{
    /// <summary>
    /// Paths resolve against the test assembly's folder, so they do not depend on the working
    /// directory.
    /// </summary>
    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    // A null languages leaves the list out of the request.
    private static string Recognize(string id, string file, int maxPages = 5, string? languages = "\"en-US\"")
    {
        // The languages text is spliced in as raw JSON, so callers pass quoted tags such as
        // "\"fr-FR\",\"zh\"".
        var list = languages is null ? "" : $",\"languages\":[{languages}]";
        // With three dollar signs, only {{{ }}} are interpolation holes, so the JSON's own braces
        // stay literal; targetDpi is fixed at 150 for every request.
        return $$$"""{"id":"{{{id}}}","command":"recognize","params":{"maxPages":{{{maxPages}}},"targetDpi":150{{{list}}},"filePath":"{{{Data(file)}}}"}}""";
    }

    // Starts the built helper as its parent program does, feeds it the lines, closes its input and
    // reads one answer a line until it exits.
    private static List<JsonElement> Ask(params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "OcrHelper.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var helper = Process.Start(start)!;
        foreach (var line in lines)
        {
            helper.StandardInput.WriteLine(line);
        }
        // Closing the input ends the request stream; the loop below then reads answers until the
        // helper's output closes.
        helper.StandardInput.Close();
        var answers = new List<JsonElement>();
        string? answer;
        while ((answer = helper.StandardOutput.ReadLine()) is not null)
        {
            // Every output line must be one whole JSON document, since Parse throws on anything
            // else and fails the test.
            answers.Add(JsonDocument.Parse(answer).RootElement);
        }
        helper.WaitForExit();
        return answers;
    }

    private static JsonElement AskOne(string line)
    {
        var answer = Assert.Single(Ask(line));
        // The whole answer is the failure message, so a failed request shows its error code in the
        // test output.
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }

    [Fact]
    public void CapabilitiesListsTheInstalledLanguages()
    {
        var result = AskOne("""{"id":"1","command":"capabilities"}""");
        Assert.Equal("windows_ocr", result.GetProperty("backend").GetString());
        var languages = result.GetProperty("languages").EnumerateArray().Select(static l => l.GetString()).ToList();
        Assert.Contains("en-US", languages);
        Assert.Contains("zh-Hans", languages);
        Assert.True(result.GetProperty("available").GetBoolean());
    }

    [Fact]
    public void RecognizeImageAnswersEachLineWithItsBox()
    {
        var result = AskOne(Recognize("2", "scan.png"));
        Assert.Equal("Hello from the scanner\nSecond line of text", result.GetProperty("text").GetString());
        var blocks = result.GetProperty("blocks").EnumerateArray().ToList();
        Assert.Equal(["Hello from the scanner", "Second line of text"], blocks.Select(static b => b.GetProperty("text").GetString()));
        foreach (var block in blocks)
        {
            Assert.Equal(1, block.GetProperty("page").GetInt32());
            var x = block.GetProperty("x").GetDouble();
            var y = block.GetProperty("y").GetDouble();
            // Boxes must lie within 0 to 1, so the helper reports them as fractions of the page
            // rather than pixels.
            Assert.InRange(x, 0, 1);
            Assert.InRange(y, 0, 1);
            Assert.InRange(x + block.GetProperty("width").GetDouble(), 0, 1);
            Assert.InRange(y + block.GetProperty("height").GetDouble(), 0, 1);
        }
        Assert.Equal(1, result.GetProperty("pageCount").GetInt32());
        Assert.True(result.GetProperty("textCoverageScore").GetDouble() > 0);
    }

    [Fact]
    public void RecognizePdfReadsEveryPage()
    {
        var result = AskOne(Recognize("3", "two-pages.pdf"));
        Assert.Equal(2, result.GetProperty("pageCount").GetInt32());
        // The pages' text is joined by a blank line: "First page" plus "\n\n" plus "Second page".
        Assert.Equal("First page\n\nSecond page", result.GetProperty("text").GetString());
        Assert.Contains(result.GetProperty("blocks").EnumerateArray(), static b => b.GetProperty("page").GetInt32() == 2);
    }

    [Fact]
    public void ResolveEnginePrefersAChineseTag()
    {
        // fr-FR is not installed, so only the preference for the zh tag, which zh-Hans begins with,
        // lets this request succeed.
        var result = AskOne(Recognize("4", "scan.png", languages: "\"fr-FR\",\"zh\""));
        Assert.Equal(2, result.GetProperty("blocks").GetArrayLength());
        // A request that leaves out the list gets the default one.
        var defaulted = AskOne(Recognize("5", "scan.png", languages: null));
        Assert.Equal(2, defaulted.GetProperty("blocks").GetArrayLength());
    }

    [Fact]
    public void FailuresAnswerOneLineWithTheirCode()
    {
        // All ten lines go to one helper, so each failure must leave it able to answer the lines
        // after it.
        var answers = Ask(
            "",
            "not json",
            """{"id":"a","command":"translate"}""",
            """{"id":"b","command":"recognize"}""",
            Recognize("c", "scan.png", maxPages: 0),
            Recognize("d", "absent.png"),
            Recognize("e", "scan.png", languages: "\"fr-FR\""),
            Recognize("f", "two-pages.pdf", maxPages: 1),
            Recognize("g", "encrypted.pdf"),
            Recognize("h", "wide.png"));
        // Ten lines give nine answers: one of the two lines without a readable id gets no answer,
        // the other gets OCR_FAILED with an empty id. Request f fails because its one-page limit
        // is below the PDF's two pages.
        Assert.Equal(
            [
                ("", "OCR_FAILED"),
                ("a", "OCR_COMMAND_UNSUPPORTED"),
                ("b", "OCR_PROTOCOL_INVALID"),
                ("c", "OCR_PAGE_LIMIT"),
                ("d", "OCR_FILE_MISSING"),
                ("e", "OCR_LANGUAGE_MISSING"),
                ("f", "OCR_PAGE_LIMIT"),
                ("g", "OCR_ENCRYPTED"),
                ("h", "OCR_IMAGE_LIMIT"),
            ],
            answers.Select(static a => (a.GetProperty("id").GetString(), a.GetProperty("error").GetProperty("code").GetString())));
        Assert.All(answers, static a => Assert.False(a.GetProperty("ok").GetBoolean()));
    }
}
