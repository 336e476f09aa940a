/*
 * One colour theme as 0xRRGGBB ints, read by ThemeManager.Apply. ALRINIA is the default and its
 * holiday variant takes the national colours on a national day. The plain and patterned themes are
 * built by Plain from a header, a body and an accent colour; the other colours follow from them
 * through Mix, Lum and Shade, so text stays readable on its background. Pattern picks the scene
 * that Scenes.Render draws in the header (0 none).
 */
namespace NorbeNor;

// Tema renkleri
public sealed record ThemeDef
{
    public string Name { get; init; } = "";
    public int Header { get; init; }
    public int Header2 { get; init; }
    public int HeaderText { get; init; }
    public int Body { get; init; }
    public int Body2 { get; init; }
    public int Num { get; init; }
    public int NumText { get; init; }
    public int HeaderBtn { get; init; }
    public int HeaderBtnText { get; init; }
    public int LcdBg { get; init; } = 0xFFFFFF;
    public int LcdText { get; init; } = 0x1A1A1A;
    public int LcdFrame { get; init; }
    public int Orange { get; init; }
    public int OrangeText { get; init; }
    public int Op { get; init; }
    public int OpText { get; init; }
    public bool IsAlrinia { get; init; }
    public bool IsHoliday { get; init; }
    public int Pattern { get; init; }
    public bool Grad { get; init; }
    public bool Radial { get; init; }

    static readonly ThemeDef Alrinia = new()
    {
        Name = "ALRINIA", IsAlrinia = true,
        Header = 0xF3F3F1, Header2 = 0xF3F3F1, HeaderText = 0x222222,
        Body = 0xDEDEDB, Body2 = 0xDEDEDB, Num = 0xF9F9F8, NumText = 0x222222,
        HeaderBtn = 0xCFCFCB, HeaderBtnText = 0x333333, LcdFrame = 0xB9B9B4,
        Orange = 0xD2141C, OrangeText = 0xFFFFFF, Op = 0xE6E6E3, OpText = 0x222222
    };

    // Bayram: al ve beyaz
    public static readonly ThemeDef AlriniaHoliday = Alrinia with
    {
        Name = "ALRINIA Bayram", IsHoliday = true,
        Header = 0xE30A17, Header2 = 0xB00812, HeaderText = 0xFFFFFF,
        Body = 0xE30A17, Body2 = 0xF7D4D6, HeaderBtn = 0xF08A90, HeaderBtnText = 0x2A0003,
        Orange = 0xFFFFFF, OrangeText = 0xE30A17, Grad = true
    };

    public static readonly List<ThemeDef> All = new()
    {
        Alrinia,
        Plain("Deniz", 0x1F5F9E, 0xCFE2F3, 0xF28C28, grad: true),
        Plain("Orman", 0x2E6B3A, 0xD5E8D4, 0xE0A526, grad: true),
        Plain("Gül", 0xB03A6A, 0xF6DCE6, 0x7A2E8E, grad: true),
        Plain("Koyu", 0x202124, 0x303134, 0xF28C28),
        Plain("Lacivert", 0x14213D, 0x2B4C7E, 0xFCA311, radial: true),
        Plain("Zebra", 0x1A1A1A, 0xE8E8E8, 0xD2141C, pattern: 1),
        Plain("Leopar", 0x8A5A1E, 0xF1E2C6, 0x3B2A14, pattern: 2),
        Plain("Kamuflaj", 0x4B5A32, 0xD9DCC8, 0x8C6D3A, pattern: 3),
        Plain("Kış", 0x5B7FA6, 0xE6EEF5, 0x2F5D8A, pattern: 4),
        Plain("İlkbahar", 0x5E9C4C, 0xE9F4E1, 0xD9577B, pattern: 5),
        Plain("Yaz", 0x1E8FC6, 0xFFF4D6, 0xF2A007, pattern: 6),
        Plain("Sonbahar", 0xA0522D, 0xF4E4D0, 0xC0392B, pattern: 7),
        Plain("Gece", 0x141B33, 0x2A3152, 0xF5C542, pattern: 8),
        Plain("Okul", 0x1C4E80, 0xE4ECF4, 0xD2141C, pattern: 9),
    };

    /// <summary>Adı verilen tema; bilinmeyen adda null.</summary>
    public static ThemeDef? Find(string? name) => All.FirstOrDefault(t => t.Name == name);

    // Başlık, gövde ve vurgu renginden bütün tema; yazı rengi zemine göre seçilir.
    static ThemeDef Plain(string name, int header, int body, int accent, int pattern = 0, bool grad = false, bool radial = false)
    {
        int num = Mix(body, Lum(body) > .55 ? 0xFFFFFF : 0x000000, .6);
        int headerBtn = Shade(header, Lum(header) > .55 ? -.12 : .2);
        int op = Shade(num, Lum(num) > .55 ? -.08 : .12);
        return new ThemeDef
        {
            Name = name, Pattern = pattern, Grad = grad, Radial = radial,
            Header = header, Header2 = Shade(header, -.25), HeaderText = TextOn(header),
            Body = body, Body2 = Shade(body, Lum(body) > .55 ? -.15 : .15),
            Num = num, NumText = TextOn(num),
            HeaderBtn = headerBtn, HeaderBtnText = TextOn(headerBtn),
            LcdFrame = Shade(num, Lum(num) > .55 ? -.3 : .3),
            Orange = accent, OrangeText = TextOn(accent),
            Op = op, OpText = TextOn(op)
        };
    }

    static int TextOn(int c) => Lum(c) > .55 ? 0x222222 : 0xFFFFFF;

    /// <summary>a'dan b'ye t oranında (0–1) karışım, kanal kanal.</summary>
    public static int Mix(int a, int b, double t)
    {
        int Ch(int shift) => (int)Math.Round(((a >> shift) & 0xFF) + (((b >> shift) & 0xFF) - ((a >> shift) & 0xFF)) * t);
        return Ch(16) << 16 | Ch(8) << 8 | Ch(0);
    }

    /// <summary>Algılanan parlaklık, 0 (siyah) – 1 (beyaz).</summary>
    public static double Lum(int c)
        => (0.2126 * ((c >> 16) & 0xFF) + 0.7152 * ((c >> 8) & 0xFF) + 0.0722 * (c & 0xFF)) / 255;

    /// <summary>Artı miktar beyaza, eksi miktar siyaha doğru açar ya da koyulaştırır.</summary>
    public static int Shade(int c, double amount)
        => amount >= 0 ? Mix(c, 0xFFFFFF, amount) : Mix(c, 0x000000, -amount);

#if WINDOWS
    public static Color ToColor(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
#endif
}
