using System.IO.Compression;
using System.Text.Json;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>A camera's pipeline, as rw2's <c>/api/pipeline/import</c> takes it.</summary>
public static class CameraPipeline
{
    /// <summary>The one entry of a <c>.gpipe</c> archive: the pipeline's name and its gst-launch line.</summary>
    private const string Entry = "pipeline.json";

    /// <summary>
    /// A <c>.gpipe</c> archive whose gst-launch line reads the MJPEG preview and serves its JPEG frames
    /// to whoever connects to <paramref name="sinkPort"/>.
    /// </summary>
    public static byte[] For(string name, Uri previewUrl, int sinkPort)
    {
        using var bytes = new MemoryStream();
        using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry(Entry).Open())
            JsonSerializer.Serialize(entry, new
            {
                name,
                launch = $"souphttpsrc location={previewUrl} ! multipartdemux ! image/jpeg ! tcpserversink host=0.0.0.0 port={sinkPort}",
            });
        return bytes.ToArray();
    }
}
