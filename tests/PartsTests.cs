// The rules under the jobs: the licence check that keeps every theme locked, and the icons that
// the tray and the theme window show for each theme.
using System.Drawing;
using System.Linq;
using Xunit;

public class PartsTests
{
    [Fact]
    public void AKeyNeedsTheRightFormVersionAndSignature()
    {
        string fehler;
        Assert.Null(Lizenz.Lesen("SM-1234", out fehler));
        Assert.Contains("nicht nach einem Lizenzschlüssel", fehler);
        // 122 characters make the 76 bytes of a key; the first byte is its format version.
        Assert.Null(Lizenz.Lesen(new string('0', 122), out fehler));
        Assert.Contains("Schlüssel-Version", fehler);
        Assert.Null(Lizenz.Lesen("04" + new string('0', 120), out fehler));
        Assert.Equal("Dieser Schlüssel ist ungültig.", fehler);
    }

    static string Pixels(Bitmap b)
    {
        return string.Concat(Enumerable.Range(0, b.Width * b.Height).Select(i => b.GetPixel(i % b.Width, i / b.Width).ToArgb().ToString("x8")));
    }

    [Fact]
    public void EachThemeHasItsOwnIconAndUnknownIdsGetTheSnowflake()
    {
        var icons = Lizenz.AlleThemes.Select(id => Pixels(ThemeIcons.For(id, 32))).ToList();
        Assert.Equal(10, icons.Distinct().Count());
        Assert.Equal(Pixels(ThemeIcons.Flake(32)), Pixels(ThemeIcons.For("unbekannt", 32)));
        Assert.NotEqual(icons[0], Pixels(ThemeIcons.Grid(32)));
        Bitmap flame = ThemeIcons.Flame(32), dim = ThemeIcons.Dim(flame);
        Assert.True(dim.GetPixel(16, 22).A < flame.GetPixel(16, 22).A);
    }
}
