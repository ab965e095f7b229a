/*
 * Checks that the shipped client string catalogue parses and that a Localizer built from it
 * returns the expected text for two keys, one of them filled from two arguments. The catalogue
 * file is found by walking up from the test's output folder until the client's copy of it exists.
 */
using Calrivan.Client.Localization.Core;

namespace Client.Tests;

public sealed class LocaleTests
{
    /// <summary>The shipped client catalogue, res:// being the client's folder.</summary>
    private static string ClientCatalogue()
    {
        var relative = Path.Combine("003_CalrivanClient", PackStrings.ClientCatalogue["res://".Length..]);
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relative)))
                return Path.Combine(dir.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    [Fact]
    public void Shipped_english_catalogue_gives_the_screens_their_text()
    {
        var strings = PackStrings.Parse([(PackStrings.ClientCatalogue, File.ReadAllText(ClientCatalogue()))]);
        var text = new Localizer(strings);

        Assert.Equal("Bag", text.Get("ui.inventory.title"));
        Assert.Equal("[Party] Ann: hello", text.Get("ui.chat.line.party", "Ann", "hello"));
    }
}
