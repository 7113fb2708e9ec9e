// Stands in for the Windows Runtime's Windows.Storage, which Linux lacks: a file is its full path,
// read through .NET's own file streams.
namespace Windows.Storage;

public sealed class StorageFile
{
    private StorageFile(string path) => Path = path;

    public string Path { get; }

    public static Task<StorageFile> GetFileFromPathAsync(string path) =>
        Task.FromResult(new StorageFile(System.IO.Path.GetFullPath(path)));

    public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(Path));
}
