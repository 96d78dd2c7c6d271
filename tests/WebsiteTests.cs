using System.Runtime.CompilerServices;

namespace MKCrosshair.Tests;

/// <summary>
/// Starts the stand-in gallery in the test process and points MKC_SITE at it before anything
/// touches Website, whose Site is read once.
/// </summary>
static class GallerySite
{
    [ModuleInitializer]
    internal static void Start() =>
        Environment.SetEnvironmentVariable("MKC_SITE", Gallery.Server.Start("http://127.0.0.1:0").Urls.First());
}

public class WebsiteTests
{
    [Fact]
    public async Task ListMapsTheFieldsAndEscapesTheQuery()
    {
        var items = await Website.List("new", "");
        var plain = items.Single(i => i.Id == "green-dot");
        var picture = items.Single(i => i.Id == "sniper-scope");
        // Only the picture profile is downloaded elsewhere, so the plain one's count stays as shipped.
        Assert.Equal(new Website.Item("green-dot", "Green dot", "A plain green cross with a dot", "mira", 2, 42, null), plain);
        Assert.Equal(Website.Site + "/crosshairs/sniper-scope/preview.png", picture.Preview);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await Website.Bytes(picture.Preview!))[..4]);

        // Unescaped, the '&' would end q and leave it empty, which lists everything.
        var found = await Website.List("top", "& tricks");
        Assert.Equal("sniper-scope", Assert.Single(found).Id);
    }

    [Fact]
    public async Task DownloadReturnsTheParsedProfile()
    {
        var profile = await Website.Download("sniper-scope");
        Assert.Equal("Sniper scope", profile.Name);
        Assert.Equal(3, profile.Slots.Count);
        Assert.Equal("image", profile.Slots[0].Kind);
    }

    [Fact]
    public async Task AnIdThatIsntAPlainWordIsRefusedBeforeAnyRequest()
    {
        // Sent, this would come back as a 404 HttpRequestException instead.
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Website.Download("abcd/efgh"));
        Assert.Equal("That link isn't valid.", ex.Message);
    }
}
