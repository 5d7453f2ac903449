/*
 * Tests Loc. Every key declared on Loc must have text in each of the three languages. Apply must
 * raise LanguageChanged only when the language actually changes. Resolve must accept only exact
 * language codes. Each test restores the static language or culture it changed.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lorsalio.Core;
using Xunit;

namespace Lorsalio.Tests
{
    public class LocTests
    {
        [Fact]
        public void EveryKeyHasATextInEachLanguage()
        {
            // The keys are taken by reflection from Loc's public constant fields, so a new
            // constant without texts fails here.
            var keys = typeof(Loc).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral)
                .Select(f => (string)f.GetRawConstantValue())
                .ToList();
            Assert.NotEmpty(keys);
            try
            {
                foreach (var language in new[] { "en", "sl", "de" })
                {
                    Loc.Apply(language);
                    foreach (var key in keys)
                    {
                        Assert.Contains(key, Loc.Keys);
                        // The message names the language and key that failed.
                        Assert.False(string.IsNullOrWhiteSpace(Loc.T(key)), language + " " + key);
                    }
                }
            }
            finally
            {
                // Loc is static and shared, so the next test starts again from English.
                Loc.Apply("en");
            }
        }

        [Fact]
        public void ApplySwitchesTheTextsAndTellsOnlyOnAChange()
        {
            // Starting from English makes the switch to "de" below a real change.
            Loc.Apply("en");
            int raised = 0;
            void Count(object sender, System.EventArgs e) => raised++;
            Loc.LanguageChanged += Count;
            try
            {
                Loc.Apply("de");
                Assert.Equal("Zurück", Loc.T(Loc.Back));
                // F puts its argument into the localized pattern.
                Assert.Equal("Angezeigt: 7", Loc.F(Loc.ResultsCount, 7));
                // Applying the same language again raises nothing, so the count stays at 1.
                Loc.Apply("de");
                Assert.Equal(1, raised);
            }
            finally
            {
                Loc.LanguageChanged -= Count;
                Loc.Apply("en");
            }
        }

        [Fact]
        public void ResolveTakesOnlyTheThreeCodesAsAChoice()
        {
            var before = CultureInfo.CurrentUICulture;
            try
            {
                // Choices other than the three lowercase codes fall back to the UI culture. Here
                // "SL" and "auto" both give "de".
                CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal("sl", Loc.Resolve("sl"));
                Assert.Equal("en", Loc.Resolve("en"));
                Assert.Equal("de", Loc.Resolve("SL"));
                Assert.Equal("de", Loc.Resolve("auto"));
                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                // A culture outside the three languages gives English.
                Assert.Equal("en", Loc.Resolve(null));
            }
            finally
            {
                CultureInfo.CurrentUICulture = before;
            }
        }
    }
}
