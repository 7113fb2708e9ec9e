// Stands in for the Windows Runtime's Windows.Graphics.Imaging, which Linux lacks: SkiaSharp's codec
// reads and decodes the images.
using SkiaSharp;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat
{
    Bgra8,
}

public enum BitmapAlphaMode
{
    Premultiplied,
}

public sealed class BitmapDecoder
{
    private readonly SKCodec codec;

    private BitmapDecoder(SKCodec codec) => this.codec = codec;

    // The codec has read only the header so far, so the size is known before any pixel is decoded.
    public uint PixelWidth => (uint)codec.Info.Width;

    public uint PixelHeight => (uint)codec.Info.Height;

    public static Task<BitmapDecoder> CreateAsync(Stream stream) =>
        Task.FromResult(new BitmapDecoder(
            SKCodec.Create(stream) ?? throw new InvalidDataException("the file is not an image that can be decoded")));

    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
    {
        // Bgra8 and Premultiplied, the only values of the two enums, are Skia's Bgra8888 and Premul.
        var info = codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul);
        return Task.FromResult(new SoftwareBitmap(SKBitmap.Decode(codec, info)));
    }
}

public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(SKBitmap bitmap) => Bitmap = bitmap;

    internal SKBitmap Bitmap { get; }

    public int PixelWidth => Bitmap.Width;

    public int PixelHeight => Bitmap.Height;

    public void Dispose() => Bitmap.Dispose();
}
