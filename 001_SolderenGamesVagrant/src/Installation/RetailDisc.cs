/*
 * Describes the expected retail disc: its volume identifier, a boot line and SHA-256-style digests
 * for its files and for one stream. File digests come from an embedded JSON resource and stream
 * digests are fixed in code. PackFormat marks "disc/" keys found in either table as disc content.
 */
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CalnoDex.Install;

namespace Solderen.Games.Vagrant.Installation
{
	public static class RetailDisc
	{
		public const string VolumeIdentifier = "SLUS-01040";

		static Dictionary<string, string> LoadDigests()
		{
			using Stream stream = typeof(RetailDisc).Assembly.GetManifestResourceStream("Solderen.Games.Vagrant.Installation.RetailDigests") ?? throw new System.InvalidOperationException("The retail digest catalog is missing.");
			return JsonSerializer.Deserialize<Dictionary<string, string>>(stream, (JsonSerializerOptions?)null) is { Count: > 0 } digests ? digests : throw new System.InvalidOperationException("The retail digest catalog is missing.");
		}

		public static ContentFormat? PackFormat(string key) =>
			key.StartsWith("disc/", System.StringComparison.Ordinal) && (RetailFileDigests.ContainsKey(key[5..]) || RetailStreamDigests.ContainsKey(key[5..])) ? ContentFormat.Disc : null;

		/// <summary>
		/// Static fields initialise in textual order, so both digest tables must stay above
		/// Catalog, or it would receive null.
		/// </summary>
		static readonly Dictionary<string, string> RetailFileDigests = LoadDigests();
		static readonly Dictionary<string, string> RetailStreamDigests = new()
		{
			["MOV/TITLE.STR"] = "27eda83a2d4da6c5ee3260c9c3250e5dadb754b276c28a714b64f52b3934f260"
		};

		public static readonly PlayStationDisc.Catalog Catalog = new("Vagrant Story (US, SLUS-01040)", "SLUS-01040", "BOOT = cdrom:\\SLUS_010.40;1", RetailFileDigests, RetailStreamDigests);
	}
}
