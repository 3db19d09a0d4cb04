/*
 * Holds fixed colours and turns user input into SKColor values, reading text as #RRGGBB hex or
 * three comma-separated 0–255 numbers and converting CMYK percentages to RGB.
 */
using SkiaSharp;
namespace TorviRo;
public static class ColorService
{
    public static readonly SKColor BigRed = new(0xFF,0x00,0x00);
    public static readonly SKColor RoyalBlue = new(0x00,0x47,0xAB);
    public static readonly SKColor Black = new(0x00,0x00,0x00);
    public static SKColor ParseRgbOrHex(string input)
    {
        var text=input.Trim();
        if(text.StartsWith('#') && text.Length==7 && byte.TryParse(text.Substring(1,2),System.Globalization.NumberStyles.HexNumber,null,out var hr) && byte.TryParse(text.Substring(3,2),System.Globalization.NumberStyles.HexNumber,null,out var hg) && byte.TryParse(text.Substring(5,2),System.Globalization.NumberStyles.HexNumber,null,out var hb)) return new SKColor(hr,hg,hb);
        // Hex is tried first; otherwise "0, 71, 171" splits into three trimmed parts that must
        // each parse as a byte, or the error below is thrown.
        var parts=text.Split(',',StringSplitOptions.TrimEntries); if(parts.Length==3 && parts.All(part=>byte.TryParse(part,out _))) return new SKColor(byte.Parse(parts[0]),byte.Parse(parts[1]),byte.Parse(parts[2]));
        throw new InvalidOperationException("RGB颜色格式错误，请输入0～255之间的三个数值。");
    }
    public static SKColor FromCmyk(double c,double m,double y,double k)
    {
        if(new[]{c,m,y,k}.Any(value=>value<0 || value>100)) throw new InvalidOperationException("CMYK数值必须在0～100之间。");
        c/=100;m/=100;y/=100;k/=100;
        // With k=50 and the other inks at 0, each channel is 255·0.5=127.5, which Math.Round makes
        // 128.
        return new SKColor((byte)Math.Round(255*(1-c)*(1-k)),(byte)Math.Round(255*(1-m)*(1-k)),(byte)Math.Round(255*(1-y)*(1-k)));
    }
}
