/*
 * Checks that country codes get names in the chosen language, and that the name table is complete.
 */
using Lorsalio.Core;
using Xunit;

namespace Lorsalio.Tests
{
    public class CountryNamesTests
    {
        [Fact]
        public void NamesFollowTheLanguageAndUnknownCodesStay()
        {
            Assert.Equal("Germany", CountryNames.Get("DE", "en"));
            Assert.Equal("Nemčija", CountryNames.Get("DE", "sl"));
            Assert.Equal("Deutschland", CountryNames.Get("DE", "de"));
            // "fr" is not one of the app's languages, so the English name comes back.
            Assert.Equal("Germany", CountryNames.Get("DE", "fr"));
            // A code missing from the table comes back unchanged.
            Assert.Equal("XK", CountryNames.Get("XK", "sl"));
        }

        [Fact]
        public void EveryCodeHasThreeNames()
        {
            // Pins the table size, so a dropped or added code shows.
            Assert.Equal(249, CountryNames.Names.Count);
            foreach (var entry in CountryNames.Names)
            {
                Assert.Matches("^[A-Z]{2}$", entry.Key);
                Assert.Equal(3, entry.Value.Length);
                Assert.All(entry.Value, name => Assert.False(string.IsNullOrWhiteSpace(name), entry.Key));
            }
        }
    }
}
