/*
 * Checks the German-to-English text lookup: Texts.T returns the table's English text when
 * UseEnglish is set and otherwise the German key unchanged, and Localizer.Set switches both App
 * and Core messages at once. Each test puts German back in a finally block.
 */
using CodeSafe.App;
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

// The only tests that read message texts: Texts.UseEnglish is one static switch for every test running alongside.
public class TextsTests
{
    [Fact]
    public void EnglishComesFromTableAndMissingTextStaysGerman()
    {
        Texts.UseEnglish = true;
        try
        {
            // A 16-byte buffer is not a kdbx file, so the import throws, and its message goes
            // through the table.
            var ex = Assert.Throws<VaultFormatException>(() => KdbxImport.Import(new Vault(), new byte[16], "pw", null));
            Assert.Equal("This is not a KeePass file (.kdbx).", ex.Message);
            Assert.Equal("Diesen Text führt keine Tabelle.", Texts.T("Diesen Text führt keine Tabelle."));
        }
        finally
        {
            Texts.UseEnglish = false;
        }
    }

    [Fact]
    public void LocalizerChoosesEnglishForAppAndCoreTexts()
    {
        Localizer.Set("en");
        try
        {
            Assert.True(Localizer.English);
            Assert.Equal("Vault locked", Localizer.Localize("Tresor gesperrt"));
            // Core exception messages are translated as well, because the message is built after
            // Set("en").
            Assert.Equal("Wrong master password, or the file was altered.", new WrongPasswordException().Message);
            Localizer.Set("de");
            Assert.Equal("Tresor gesperrt", Localizer.Localize("Tresor gesperrt"));
        }
        finally
        {
            Localizer.Set("de");
        }
    }
}
