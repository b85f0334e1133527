// Stand-in for the host's asset backend (Godot's Image codecs and its model compiler): images go to and from real
// PNG files (PngCodec); a model is "compiled" to its bone, clip and surface counts, as nothing renders it here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.Models;

namespace VagrantHost.StandIns;

public sealed class StandInAssetBackend : IAssetBackend
{
    public string CacheIdentity => "stand-in png 1";
    public RasterImage DecodeImage(byte[] data) => PngCodec.Decode(data);
    public byte[] EncodeImage(RasterImage image) => PngCodec.Encode(image);
    public byte[] CompileModel(RiggedModel model) =>
        Encoding.UTF8.GetBytes($"{model.Bones.Count} {model.Animations.Count} {model.Surfaces.Count}");
}
