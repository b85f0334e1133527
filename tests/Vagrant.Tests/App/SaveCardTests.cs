/*
 * Writes two cards through the save store into a fresh temporary folder, then overwrites three
 * slot files by hand with empty text, truncated JSON and a version-2 object. ReadNewest must pick
 * the readable card with the higher hp, each hand-written slot must read as null, and so must a
 * folder that does not exist.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class SaveCardTests
{
    // Saves go to the host's user folder; the newest readable one is loaded, and an empty, malformed or foreign
    // file in a slot reads as no save.
    [Fact]
    public void SavedGames_LoadTheNewest_AndEmptyOrMalformedSlotsReadAsNoSave()
    {
        var saves = Path.Combine(Path.GetTempPath(), "vagrant-saves-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Each WriteCard is expected to return its second argument, 1 and then 2. The second
            // card's fourth argument, 7, comes back later as "location".
            Assert.Equal(1, SaveCardStore.WriteCard(saves, 1, 1, 3, new JsonObject { ["version"] = 1, ["hp"] = 10 }));
            Assert.Equal(2, SaveCardStore.WriteCard(saves, 2, 4, 7, new JsonObject { ["version"] = 1, ["hp"] = 20 }));
            File.WriteAllText(SaveCardStore.CardFilePath(saves, 1, 2), "");
            File.WriteAllText(SaveCardStore.CardFilePath(saves, 1, 3), "{\"version\":1,");
            File.WriteAllText(SaveCardStore.CardFilePath(saves, 1, 4), "{\"version\":2,\"generation\":9}");

            var newest = SaveCardStore.ReadNewest(saves);

            // hp 20 belongs only to the slot-2 card, so this shows that card was picked over the
            // one holding hp 10.
            Assert.Equal(20, (int)newest["hp"]);
            Assert.Equal(7, (int)newest["location"]);
            Assert.Null(SaveCardStore.ReadCard(saves, 1, 2));
            Assert.Null(SaveCardStore.ReadCard(saves, 1, 3));
            Assert.Null(SaveCardStore.ReadCard(saves, 1, 4));
            Assert.Null(SaveCardStore.ReadNewest(Path.Combine(saves, "none")));
        }
        finally
        {
            if (Directory.Exists(saves)) Directory.Delete(saves, true);
        }
    }
}
