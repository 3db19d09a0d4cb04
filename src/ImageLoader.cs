/*
 * Opens an image file and returns its path with the width and height from the codec's info,
 * throwing if no codec reads the file or a dimension is not positive.
 */
using System.IO;
using SkiaSharp;
namespace TorviRo;
public static class ImageLoader
{
    public static SourceImage Inspect(string path)
    {
        using var stream=File.OpenRead(path);
        using var codec=SKCodec.Create(stream) ?? throw new InvalidOperationException("无法读取图片："+path);
        if(codec.Info.Width<=0 || codec.Info.Height<=0) throw new InvalidOperationException("图片尺寸无效："+path);
        return new SourceImage(path,codec.Info.Width,codec.Info.Height);
    }
}
