/*
 * Checks Keys.Name against raw virtual-key codes and Keys.Matches with bound names against pressed
 * names.
 */
namespace MKCrosshair.Tests;

/// <summary>Hotkeys: key names and how a bound key matches a pressed one.</summary>
public class KeysTests
{
    [Fact]
    public void NamesDigitsLettersFunctionAndNumpadKeys()
    {
        // Each code pairs with the name at the same place; f1 at 0x70 through f24 at 0x87 spans 24
        // codes.
        Assert.Equal(["0", "9", "a", "z", "f1", "f24", "num 0", "num +"],
            new uint[] { 0x30, 0x39, 0x41, 0x5A, 0x70, 0x87, 0x60, 0x6B }.Select(Keys.Name));
        Assert.Null(Keys.Name(0xFF));
    }

    [Fact]
    public void MatchesIgnoresCaseLetsABareModifierMatchEitherSideAndNeverAnUnboundKey()
    {
        Assert.True(Keys.Matches("Q", "q"));
        Assert.True(Keys.Matches("shift", "left shift"));
        Assert.True(Keys.Matches("CTRL", "right ctrl"));
        Assert.False(Keys.Matches("left shift", "right shift"));
        Assert.False(Keys.Matches("1", "2"));
        // A null or empty bound name never matches, not even an identical empty press.
        Assert.False(Keys.Matches(null!, "q"));
        Assert.False(Keys.Matches("", ""));
    }
}
