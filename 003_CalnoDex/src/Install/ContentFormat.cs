/*
 * Enumerates five content format kinds stored in a byte, numbered zero to four in order.
 */
using Godot;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoDex.Install
{
    public enum ContentFormat : byte { Picture, Video, Audio, Replacements, Disc }
}
