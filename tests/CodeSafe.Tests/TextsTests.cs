using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

// The only test that reads message texts: Texts.UseEnglish is one static switch for every test running alongside.
public class TextsTests
{
    [Fact]
    public void EnglishComesFromTableAndMissingTextStaysGerman()
    {
        Texts.UseEnglish = true;
        try
        {
            var ex = Assert.Throws<VaultFormatException>(() => KdbxImport.Import(new Vault(), new byte[16], "pw", null));
            Assert.Equal("This is not a KeePass file (.kdbx).", ex.Message);
            Assert.Equal("Diesen Text führt keine Tabelle.", Texts.T("Diesen Text führt keine Tabelle."));
        }
        finally
        {
            Texts.UseEnglish = false;
        }
    }
}
