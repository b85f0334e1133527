using CalnoDex.Imaging;
using CalnoDex.Models;

namespace CalnoDex.Install;

/// <summary>The host's codecs for installed assets: images in and out of files, and models compiled for its renderer.</summary>
public interface IAssetBackend
{
    /// <summary>Changes when the backend's output would change, so caches keyed by it are rebuilt.</summary>
    string CacheIdentity { get; }

    RasterImage DecodeImage(byte[] data);

    /// <summary>The image as a PNG file.</summary>
    byte[] EncodeImage(RasterImage image);

    /// <summary>The model in the host's own compiled form, which its presentation spawns.</summary>
    byte[] CompileModel(RiggedModel model);
}
