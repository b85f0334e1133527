using System.IO;
using CalnoDex.Install;
using Xunit;

namespace CalnoDex.Tests;

public class ContentPackSetTests
{
    // Where two installed packs replace one disc file, the pack earlier in the order wins.
    [Fact]
    public void TheEarlierPackWinsAKeyBothReplace()
    {
        string root = Directory.CreateTempSubdirectory("packs").FullName;
        try
        {
            Install(root, "first", "music/a.ogg", "aa");
            Install(root, "second", "music/b.ogg", "bb");

            var packs = new ContentPackSet(root, ["first", "second"]);

            Assert.Equal(Path.Combine(root, "first", "music/a.ogg"), packs.Replacement("disc/SOUND/A.DAT")!.Path);
            Assert.Null(packs.Replacement("disc/SOUND/B.DAT"));
            Assert.NotEqual(new ContentPackSet(root, ["second", "first"]).Fingerprint, packs.Fingerprint);
        }
        finally { Directory.Delete(root, true); }
    }

    static void Install(string root, string id, string file, string digest)
    {
        Directory.CreateDirectory(Path.Combine(root, id));
        File.WriteAllText(Path.Combine(root, id, "pack.json"),
            $$"""{ "schema": 1, "id": "{{id}}", "name": "{{id}}", "assets": { "disc/SOUND/A.DAT": { "file": "{{file}}", "sha256": "{{digest}}" } } }""");
    }
}
