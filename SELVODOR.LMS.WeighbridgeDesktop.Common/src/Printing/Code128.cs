namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Code 128, code set B: printable ASCII (space to <c>~</c>) as bar and space module widths.
/// </summary>
public static class Code128
{
    private const int StartB = 104;
    private const int Modulo = 103;

    /// <summary>
    /// Bar, space, bar, space, bar, space widths of symbol values 0–105; each sums to 11 modules.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232",
    ];

    /// <summary>The stop symbol with its closing two-module bar: 13 modules.</summary>
    private const string Stop = "2331112";

    /// <summary>
    /// Start B, the data, the modulo-103 checksum and the stop, as module widths starting with a
    /// bar. Empty for an empty value or one with a character outside printable ASCII.
    /// </summary>
    public static IReadOnlyList<int> Encode(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Any(c => c < ' ' || c > '~'))
            return [];

        var symbols = new List<int>(value.Length + 2) { StartB };
        var checksum = StartB;
        for (var i = 0; i < value.Length; i++)
        {
            var symbol = value[i] - ' ';
            symbols.Add(symbol);
            checksum += (i + 1) * symbol;
        }
        symbols.Add(checksum % Modulo);

        var widths = new List<int>(symbols.Count * 6 + 7);
        foreach (var symbol in symbols)
            widths.AddRange(Patterns[symbol].Select(c => c - '0'));
        widths.AddRange(Stop.Select(c => c - '0'));
        return widths;
    }
}
