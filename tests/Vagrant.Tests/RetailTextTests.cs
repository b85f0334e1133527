/*
 * Checks RetailText.Fill, which inserts string and number arguments into a text at token offsets,
 * given either as a JSON entry or as token records.
 */
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class RetailTextTests
{
    [Fact]
    public void Fill_InsertsStringAndNumberTokensFromLastToFirst()
    {
        // Filling from the last token keeps earlier offsets valid: 3 goes in at 8, then Item at 6.
        var entry = JsonNode.Parse("""{"text":"Found  x.","tokens":[{"offset":6,"slot":0,"kind":"string"},{"offset":8,"slot":0,"type":"number"}]}""") as JsonObject;
        Assert.Equal("Found Item x3.", RetailText.Fill(entry, ["Item"], [3]));
    }

    [Fact]
    public void Fill_UnknownKindOrMissingSlotInsertsNothing()
    {
        var tokens = new[] { new RetailTextToken(-4, 0, "string"), new RetailTextToken(99, 5, "number"), new RetailTextToken(1, 0, "odd") };
        Assert.Equal("Xab", RetailText.Fill("ab", tokens, ["X"], [1]));
    }
}
