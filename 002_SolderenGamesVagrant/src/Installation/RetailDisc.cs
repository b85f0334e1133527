/*
 * Builds the disc catalog from a file-digest table loaded from a bundled JSON resource plus one
 * stream digest, with the volume identifier and boot line.
 */
using System.Collections.Generic;
using CalnoDex.Install;

namespace Solderen.Games.Vagrant.Installation;

using Godot;

/// <summary>
/// Verifies an original Vagrant Story disc before conversion.
/// </summary>
public static class RetailDisc
{
	/// <summary>
	/// The bootable volume identifier.
	/// </summary>
	public const string VolumeIdentifier = "SLUS-01040";

	private static Dictionary<string, string> LoadDigests()
	{
		var document = Json.ParseString(FileAccess.GetFileAsString("res://installation/retail_digests.json")).AsGodotDictionary();
		var digests = new Dictionary<string, string>(System.StringComparer.Ordinal);
		foreach (var entry in document)
			digests[entry.Key.AsString()] = entry.Value.AsString();
		// An empty catalog throws rather than verifying nothing.
		if (digests.Count == 0)
			throw new System.InvalidOperationException("The retail digest catalog is missing.");
		return digests;
	}

	/// <summary>
	/// Static initializers run in textual order, so both tables exist before Catalog reads them; an
	/// exception here surfaces as a type initialization failure on first use.
	/// </summary>
	static readonly Dictionary<string, string> RetailFileDigests = LoadDigests();

	static readonly Dictionary<string, string> RetailStreamDigests = new()
	{
		["MOV/TITLE.STR"] = "27eda83a2d4da6c5ee3260c9c3250e5dadb754b276c28a714b64f52b3934f260",
	};

	/// <summary>
	/// The complete ISO fingerprint.
	/// </summary>
	public static readonly global::CalnoDex.Install.PlayStationDisc.Catalog Catalog = new("Vagrant Story (US, SLUS-01040)", VolumeIdentifier, @"BOOT = cdrom:\SLUS_010.40;1", RetailFileDigests, RetailStreamDigests);
}
