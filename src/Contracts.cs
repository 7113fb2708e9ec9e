/*
 * Declares immutable data records for a request/response exchange: a request holding an id, a
 * command and optional parameters, text blocks with positions and confidence, result payloads, and
 * a generic response with a result or a coded Failure.
 */
using System;

/// <summary>
/// Params defaults to null, so a request can be built without parameters.
/// </summary>
internal record Request(string Id, string Command, Parameters? Params = null);

internal record Parameters(string FilePath, int MaxPages, int TargetDpi, string[] Languages);

internal record TextBlock(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double Confidence,
    int Page);

internal record OcrPayload(
    string Text,
    TextBlock[] Blocks,
    double Confidence,
    int PageCount,
    double TextCoverageScore);

internal record Capabilities(string Backend, bool Available, string[] Languages);

internal record Failure(string Code, string Message);

internal record Response<T>(string Id, bool Ok, T? Result, Failure? Error);

/// <summary>
/// Carries a code string beside the exception message, matching the Code and Message pair in
/// Failure.
/// </summary>
internal sealed class HelperException : Exception
{
    public HelperException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
