/*
 * Lists selectable fonts and loads them as SKTypeface objects. The list combines embedded font
 * files, named Windows families and other families the Skia font manager reports; it is built once
 * when the type initialises and indexed by key, ignoring case. Get resolves a key to a typeface
 * from an assembly resource or an installed family and caches it, while IsAvailable checks whether
 * a key can be resolved without loading it.
 */
using System.Reflection;
using SkiaSharp;
namespace TorviRo;

/// <summary>
/// FileName names an embedded resource; when it is null, the font is looked up among installed
/// families by SystemFamilyNames, in order.
/// </summary>
public sealed record FontOption(string Key,string DisplayName,string? FileName,params string[] SystemFamilyNames);

public static class FontService
{
    public const string NotoSans = "NotoSansSC";
    public const string NotoSerif = "NotoSerifSC";
    private static readonly Dictionary<string,SKTypeface> Cache=new();

    private static IReadOnlyList<FontOption> BuildOptions()
    {
        // 内置字体只列真实授权文件；SimHei和DFPYuanW7(P)是Windows系统可选字体。
        var options=new List<FontOption>
        {
            new(NotoSans,"思源黑体 Regular / Noto Sans CJK SC","NotoSansSC.otf"),
            new("NotoSansSCMedium","思源黑体 Medium","NotoSansSC-Medium.otf"),
            new("NotoSansSCBold","思源黑体 Bold（推荐）","NotoSansSC-Bold.otf"),
            new("NotoSansSCHeavy","思源黑体 Heavy","NotoSansSC-Black.otf"),
            new(NotoSerif,"思源宋体 Regular / Noto Serif CJK SC","NotoSerifSC.otf"),
            new("LXGWWenKai","霞鹜文楷 LXGW WenKai","LXGWWenKai-Regular.ttf"),
            new("SmileySans","得意黑 Smiley Sans","SmileySans-Oblique.ttf"),
            new("Inter","Inter","inter.ttf"),
            new("Roboto","Roboto","roboto.ttf"),
            new("OpenSans","Open Sans","opensans.ttf"),
            new("SourceSans3","Source Sans 3","sourcesans3.ttf"),
            new("SourceSerif4","Source Serif 4","sourceserif4.ttf"),
            new("Montserrat","Montserrat","montserrat.ttf"),
            new("Lato","Lato","lato.ttf"),
            new("Poppins","Poppins","poppins.ttf"),
            new("Nunito","Nunito","nunito.ttf"),
            new("Raleway","Raleway","raleway.ttf"),
            new("FiraSans","Fira Sans","firasans.ttf"),
            new("FiraCode","Fira Code","firacode.ttf"),
            new("WorkSans","Work Sans","worksans.ttf"),
            new("IBMPlexSans","IBM Plex Sans","ibmplexsans.ttf"),
            new("Merriweather","Merriweather","merriweather.ttf"),
            new("PlayfairDisplay","Playfair Display","playfairdisplay.ttf"),
            new("NotoSans","Noto Sans","notosans.ttf"),
            new("NotoSerif","Noto Serif","notoserif.ttf"),
            new("Cabin","Cabin","cabin.ttf"),
            new("Oswald","Oswald","oswald.ttf"),
            new("LibreFranklin","Libre Franklin","librefranklin.ttf"),
            new("SimHei","黑体（Windows系统字体）",null,"SimHei","黑体"),
            new("DFPYuanW7","华康圆体W7(P)（需安装正版字体）",null,"DFPYuanW7-GB","DFPYuanW7","华康圆体W7(P)","華康圓體W7(P)")
        };

        // 同时合并Windows正在提供的全部字体族。
        // 只有真实授权文件才保存到应用资源中；本机字体交给系统读取，不把授权文件打进安装包。
        try
        {
            // Keys and system family names of the fixed options are collected, so a discovered
            // family matching either, in any letter case, is not listed twice.
            var known=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var item in options){known.Add(item.Key);foreach(var name in item.SystemFamilyNames)known.Add(name);}        
            var discovered=SKFontManager.Default.FontFamilies.Where(name=>!string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name=>name,StringComparer.CurrentCultureIgnoreCase);
            foreach(var family in discovered)
            {
                // Discovered fonts get a "System::" key prefix, which keeps their keys apart from
                // the fixed keys in the case-insensitive map.
                if(known.Add(family)) options.Add(new FontOption("System::"+family,family+"（本机字体）",null,family));
            }
        }
        catch{}
        // If listing system families throws, the options gathered so far are returned.
        return options;
    }

    public static IReadOnlyList<FontOption> Options { get; } = BuildOptions();
    /// <summary>
    /// Declared after Options so that the static initialiser sees the list already built.
    /// </summary>
    private static readonly Dictionary<string,FontOption> OptionMap=Options.ToDictionary(option=>option.Key,StringComparer.OrdinalIgnoreCase);
    public static SKTypeface Get(string key)
    {
        // A null or unknown key falls back to the regular Noto Sans SC option.
        var actualKey=(key!=null && OptionMap.ContainsKey(key))? key : NotoSans;
        // The lock makes lookup, loading and caching one step, so two threads cannot both load the
        // same key.
        lock(Cache)
        {
            if(Cache.TryGetValue(actualKey,out var cached)) return cached;
            var option=OptionMap[actualKey];
            SKTypeface? typeface;
            // 正规内置字体一定有文件；系统字体选项没有授权文件，只通过系统字体管理器按族名读取。
            if(option.FileName!=null)
            {
                // Built as TorviRo.Assets.Fonts. plus the file name, for example
                // TorviRo.Assets.Fonts.inter.ttf.
                var resource=$"TorviRo.Assets.Fonts.{option.FileName}";
                using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                typeface=stream==null?null:SKTypeface.FromStream(stream);
            }
            else
            {
                var installed=FindInstalledFamily(option);
                typeface=installed==null?null:SKTypeface.FromFamilyName(installed);
            }
            // A missing resource or family throws here and nothing is cached, so a later call
            // tries again.
            if(typeface==null) throw new InvalidOperationException($"未检测到字体：{option.DisplayName}。请先在Windows中安装已获授权的字体文件。");
            Cache[actualKey]=typeface;
            return typeface;
        }
    }
    public static bool IsAvailable(string key)
    {
        if(!OptionMap.TryGetValue(key,out var option)) return false;
        // File-backed options count as available without opening the resource; system options need
        // one of their family names to be installed.
        return option.FileName!=null || FindInstalledFamily(option)!=null;
    }
    private static string? FindInstalledFamily(FontOption option)
    {
        var families=SKFontManager.Default.FontFamilies;
        foreach(var requested in option.SystemFamilyNames)
        {
            // Returns the manager's own spelling of the first requested name found, ignoring case,
            // so earlier names in SystemFamilyNames take priority.
            var family=families.FirstOrDefault(name=>string.Equals(name,requested,StringComparison.OrdinalIgnoreCase));
            if(family!=null) return family;
        }
        return null;
    }
}
