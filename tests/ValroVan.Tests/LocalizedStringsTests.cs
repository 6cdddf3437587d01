using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class LocalizedStringsTests
    {
        readonly AppFixture app;

        public LocalizedStringsTests(AppFixture app) => this.app = app;

        [Theory]
        [InlineData("en", "Library")]
        [InlineData("it", "Libreria")]
        [InlineData("de", "Library")]
        public void KeyReadsTheTextOfTheAppLanguageElseTheDefault(string language, string library)
        {
            var before = App.CurrentLocalization;
            try
            {
                app.OnMain(() => { App.CurrentLocalization = language; });

                Assert.Equal(library, LocalizedStrings.Library);
            }
            finally
            {
                app.OnMain(() => { App.CurrentLocalization = before; });
            }
        }
    }
}
