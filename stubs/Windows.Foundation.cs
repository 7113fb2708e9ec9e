// Stands in for the Windows Runtime's Windows.Foundation, which Linux lacks: the Rect and Size values
// that the OCR and PDF stand-ins give to src/, and the runner through which those stand-ins hand their
// work to Debian's tesseract-ocr and poppler-utils.
using System.Diagnostics;

namespace Windows.Foundation;

public readonly record struct Rect(double X, double Y, double Width, double Height);

public readonly record struct Size(double Width, double Height);

internal static class DebianTool
{
    public static async Task<byte[]> RunAsync(string program, byte[]? input, params string[] arguments)
    {
        var start = new ProcessStartInfo(program, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        using var output = new MemoryStream();
        // Both outputs are read while the input is written, so no full pipe can stall the program.
        var reading = process.StandardOutput.BaseStream.CopyToAsync(output);
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            await process.StandardInput.BaseStream.WriteAsync(input);
        }
        process.StandardInput.Close();
        await reading;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new IOException($"{program} failed: {(await error).Trim()}");
        }
        return output.ToArray();
    }
}
