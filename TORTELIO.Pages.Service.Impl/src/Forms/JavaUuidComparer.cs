/*
 * Orders Guids by their "N" hex text split into two 16-digit halves, each read as a signed long,
 * so a half starting with 8 to f is negative and sorts before one starting with 0 to 7.
 */
namespace TORTELIO.Pages.Service.Impl.Forms;

using System.Globalization;

internal sealed class JavaUuidComparer : System.Collections.Generic.IComparer<Guid>
{
    public static readonly JavaUuidComparer Instance = new();

    public int Compare(Guid x, Guid y)
    {
        var xh = x.ToString("N");
        var yh = y.ToString("N");
        var compare = Signed(xh, 0).CompareTo(Signed(yh, 0));

        return compare != 0 ? compare : Signed(xh, 16).CompareTo(Signed(yh, 16));
    }

    private static long Signed(string hex, int start) => (long)ulong.Parse(hex.AsSpan(start, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
