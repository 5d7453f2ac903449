/*
 * Tests how AppSettings are saved and loaded. One test saves a file with every member set and
 * reads it back. The other test checks that a missing, broken or partial file gives the defaults.
 */
using System;
using System.IO;
using Lorsalio.Core;
using Xunit;

namespace Lorsalio.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void SaveThenLoadGivesBackEveryMember()
        {
            // A unique folder that does not exist yet, so the test also shows that Save creates
            // its directory. The finally block deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "lorsalio-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "settings.json");
            var jazz = new Station("Jazz", "https://jazz.example/live") { Favorite = true };
            // The third argument comes back as DirectoryId, as the assertion below expects.
            var news = new Station("News", "http://news.example/stream", "uuid-2");
            // Each member gets a value other than its default, so a member lost in the round trip
            // fails an assertion.
            var saved = new AppSettings
            {
                Volume = 0.35,
                LastStationId = news.Id,
                LastCountry = "SI",
                Language = "de",
                TrayHintDismissed = true,
                DismissedUpdateVersion = "2.0.0",
                LastUpdateCheck = "2026-12-14T05:00:00.0000000Z",
            };
            saved.Stations.Add(jazz);
            saved.Stations.Add(news);
            try
            {
                saved.Save(path);
                var loaded = AppSettings.Load(path);

                // Checked by index, so the list must keep its order through the JSON.
                Assert.Equal(2, loaded.Stations.Count);
                var first = loaded.Stations[0];
                // One tuple compares all five fields at once, and a mismatch shows every one of
                // them.
                Assert.Equal((jazz.Id, "Jazz", "https://jazz.example/live", true, (string)null),
                    (first.Id, first.Name, first.Url, first.Favorite, first.DirectoryId));
                var second = loaded.Stations[1];
                Assert.Equal((news.Id, "News", "http://news.example/stream", false, "uuid-2"),
                    (second.Id, second.Name, second.Url, second.Favorite, second.DirectoryId));
                Assert.Equal(0.35, loaded.Volume);
                Assert.Equal(news.Id, loaded.LastStationId);
                Assert.Equal("SI", loaded.LastCountry);
                Assert.Equal("de", loaded.Language);
                Assert.True(loaded.TrayHintDismissed);
                Assert.Equal("2.0.0", loaded.DismissedUpdateVersion);
                Assert.Equal("2026-12-14T05:00:00.0000000Z", loaded.LastUpdateCheck);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MissingUnreadableOrPartialFileGivesDefaults()
        {
            // GetTempFileName creates the file. The loop then rewrites it or deletes it for each
            // case.
            string path = Path.GetTempFileName();
            try
            {
                // The first case deletes the file, the second has malformed JSON that Load
                // catches, and the third lacks most members. In the third case OnDeserializing
                // keeps Volume at 1 rather than 0.
                foreach (var content in new[] { null, "not json {", "{\"trayHintDismissed\":true}" })
                {
                    if (content == null) File.Delete(path); else File.WriteAllText(path, content);
                    var settings = AppSettings.Load(path);
                    Assert.Empty(settings.Stations);
                    Assert.Equal(1.0, settings.Volume);
                    Assert.Equal("auto", settings.Language);
                }
            }
            finally
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(path);
            }
        }
    }
}
