using System.Globalization;
using ValroVan;
using Xunit;

namespace ValroVan.Tests
{
    public class LocalizedStringsTests
    {
        public LocalizedStringsTests()
        {
            LocalizedStrings.Init();
        }

        [Fact]
        public void KeyReadsItsEnglishText()
        {
            LocalizedStrings.Culture = new CultureInfo("en");

            Assert.Equal("Library", LocalizedStrings.Library);
        }

        [Fact]
        public void SwitchingToItalianReadsTheItalianText()
        {
            LocalizedStrings.Culture = new CultureInfo("it");

            Assert.Equal("Libreria", LocalizedStrings.Library);
        }

        [Fact]
        public void KeyMissingFromTableFallsBackToDefault()
        {
            LocalizedStrings.Culture = new CultureInfo("de");

            Assert.Equal("Library", LocalizedStrings.Library);
        }
    }
}
