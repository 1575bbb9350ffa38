namespace Allelin;

/// The Sheets strip's own rules — its size, the names-only tile's shape, the
/// items it answers to, and the colour inversion of its drawings.
internal static class SheetsStrip
{
    /// The label between the heading and the lists: the choice settings reads back.
    public const string StyleLabel = "Sheets strip:";

    /// The tips the splash's labels borrow, so neither carries its own copy.
    public const string StyleTip = "Pictures: each sheet's picture. Names only: each sheet's number and title, no picture, quicker on big sets";
    public const string OnOpenTip = "Off: each document opens with its sheets hidden (the strip, or the Sheets list at the left). The Sheets button still shows them";

    /// The values the settings file holds.
    public const string PicturesKey = "pictures";
    public const string NamesKey = "names";

    /// The names of the strip's menu items.
    public const string PicturesItem = "Sheet Pictures";
    public const string NamesItem = "Sheet Names Only";

    /// The menu item and the settings label of the show-on-open choice.
    public const string OnOpenItem = "Show Sheets When a Document Opens";
    public const string OnOpenSetting = "Show the Sheets strip when a document opens";

    /// <summary>
    /// Only the exact names key reads as Names; empty or unknown text reads as Pictures.
    /// </summary>
    public static SheetsStripStyle Parse(string value) => value == NamesKey ? SheetsStripStyle.Names : SheetsStripStyle.Pictures;

    public static string Key(SheetsStripStyle style) => style == SheetsStripStyle.Names ? NamesKey : PicturesKey;

    public static string ItemTip(SheetsStripStyle style) => style == SheetsStripStyle.Names
        ? "Each sheet as its number and title, with no picture: quicker on big sets"
        : "Each sheet's picture, with its number under it";

    /// The choices under the bar's dropdown. Titles and keys are distinct, so the
    /// splash's radio list reads its selection back through this table.
    public static readonly IReadOnlyList<(string Title, SheetsStripStyle Value)> StyleChoices =
    [
        ("Pictures", SheetsStripStyle.Pictures),
        ("Names only", SheetsStripStyle.Names)
    ];

    /// <summary>
    /// Paper + (1 − Paper)·x reproduces contrast then brightness: slope 0.875 × 1.0667 ≈ 238/255,
    /// floor 0.0625 × 1.0667 ≈ 17/255.
    /// </summary>
    public const double Paper = 17.0 / 255.0;

    /// The CSS filter the inversion below reproduces.
    public const string CssFilter = "invert(1) hue-rotate(180deg) contrast(0.875) brightness(1.0667)";

    /// The card geometry.
    public const double CardWidth = 132;
    public const double CardHeight = 34;

    public const int NamesRowHeight = 32;
    public const double StripHeight = 50;

    /// The text card's local metrics.
    public const double TextInset = 8;
    public const double LabelTop = 4;
    public const double TitleTop = 18;
    public const double LineHeight = 14;
    public const double TitleLineHeight = 12;

    /// <summary>
    /// Untitled labels centre in the whole card; titled ones sit in the 14 line at 4.
    /// </summary>
    public static double CardLabelBaseline(bool titled) => titled
        ? LabelTop + Look.Baseline(LineHeight, Look.TypePx(TypeRole.Pane))
        : Look.Baseline(CardHeight, Look.TypePx(TypeRole.Pane));

    public static double CardTitleBaseline => TitleTop + Look.Baseline(TitleLineHeight, Look.TypePx(TypeRole.Small));

    /// The names-only tiles in the strip's run: a card cross either way, each
    /// tile the card plus its title line, two apart.
    public static IReadOnlyList<StripTile> NameTiles(IReadOnlyList<StripSheet> sheets, bool column)
    {
        // Each tile takes the cross plus 14, so a row starts tiles at 8, 154, 300 and a column at
        // 8, 56, 104.
        var cross = column ? CardHeight : CardWidth;
        var offset = TextInset;
        var tiles = new List<StripTile>(sheets.Count);
        foreach (var sheet in sheets)
        {
            tiles.Add(new(sheet.Index, offset, cross + TitleLineHeight, cross, 0));
            offset += cross + TitleLineHeight + 2;
        }
        return tiles;
    }

    /// The card's place inside the strip, centered with a 1pt margin and
    /// snapped to the device's pixels, so the card's strokes lie on a
    /// pixel centerline and print at their one-pixel width.
    public static double CardTop(double height, double scale)
    {
        // Height 50 gives 1 + 15/2 = 8.5. That rounds to 9 at scale 1 and stays 8.5 at scale 2.
        var logical = 1 + (height - 1 - CardHeight) / 2.0;
        var s = Math.Max(1.0, scale);

        return Math.Round(logical * s, MidpointRounding.AwayFromZero) / s;
    }

    /// The paper tone as a byte.
    public const byte PaperByte = 17;

    /// One pixel's colour values through the full invert filter's transfer.
    public static (double R, double G, double B) Invert(double r, double g, double b)
    {
        // Each HueTurn row sums to 1, so white maps to Paper and black to full white.
        double Ch(double[] row) => Paper + (1 - Paper) * Math.Clamp(1 - (row[0] * r + row[1] * g + row[2] * b), 0, 1);

        return (Ch(HueTurn[0]), Ch(HueTurn[1]), Ch(HueTurn[2]));
    }

    /// The filter's hue turn rows.
    public static readonly double[][] HueTurn =
    [
        [0.426 - 1, 1.43, 0.144],
        [0.426, 0.43, 0.144],
        [0.426, 1.43, 0.144 - 1]
    ];

    /// The filter as a 5x5 colour matrix.
    public static float[][] ColorMatrix()
    {
        var slope = 1 - Paper;
        var m = new float[5][];

        for (var i = 0; i < 5; i++) m[i] = new float[5];

        for (var i = 0; i < 3; i++)
        {
            for (var j = 0; j < 3; j++)
            {
                // Transposed from HueTurn, so the matrix's rows are input channels and its columns
                // are outputs.
                m[i][j] = (float)(-slope * HueTurn[j][i]);
            }
        }

        m[3][3] = 1f;
        // Paper + slope·(1 − dot) equals 1 − slope·dot, so the offset row adds 1 to each colour.
        m[4][0] = m[4][1] = m[4][2] = 1f;
        m[4][4] = 1f;

        return m;
    }

    /// Premultiplied BGRA pixels through the filter, channel by channel;
    /// fully transparent pixels stay as they are.
    public static void InvertBgra(Span<byte> bgra)
    {
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            var a = bgra[i + 3];

            // This also keeps the division below from dividing by zero.
            if (a == 0) continue;

            // Unpremultiply, invert, then premultiply by the same alpha. Invert stays within 0 to
            // 1, so each result fits a byte.
            var inv = 1.0 / a;
            var (r, g, b) = Invert(bgra[i + 2] * inv, bgra[i + 1] * inv, bgra[i] * inv);

            bgra[i + 2] = (byte)Math.Round(r * a);
            bgra[i + 1] = (byte)Math.Round(g * a);
            bgra[i] = (byte)Math.Round(b * a);
        }
    }
}
