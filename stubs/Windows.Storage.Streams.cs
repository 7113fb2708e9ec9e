// Stands in for the Windows Runtime's Windows.Storage.Streams, which Linux lacks: the in-memory stream
// is .NET's MemoryStream.
namespace Windows.Storage.Streams;

public sealed class InMemoryRandomAccessStream : MemoryStream
{
    public void Seek(ulong position) => Position = (long)position;
}
