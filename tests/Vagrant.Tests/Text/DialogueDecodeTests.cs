using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Installation;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class DialogueDecodeTests
{
    [Fact]
    public void Help_TextRunsToE7AndFbTakesItsOperand()
    {
        // Two entries, offsets in halfwords. Entry 0 (byte 4): a byte, 0xFB with the operand
        // 0xE7 (no end), a byte, the end. Entry 1 (byte 6) is that operand, read as an end.
        var bytes = new byte[] { 2, 0, 3, 0, 0x41, 0xFB, 0xE7, 0x42, 0xE7, 0x20, 0x43 };
        JsonArray entries = InventoryConversion.Help(bytes);
        var first = (JsonObject)entries[0]!;
        Assert.Equal("\uFFFD\uFFFD", RetailText.Fill(first, ["x"], [1]));
        Assert.Empty((JsonArray)first["tokens"]!);
        Assert.Equal("", (string)entries[1]!["text"]!);
        // Text without an end runs to the end of the data.
        Assert.Equal("\uFFFD\uFFFD", DialogueConversion.Decode(bytes, 9).Text);
    }
}
