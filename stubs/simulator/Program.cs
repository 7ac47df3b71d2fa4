// Stand-in for the simulated devices, what the docker stand-in runs for the image simulator: on 8080 it is
// the TCP peer the robot, track and welder twins reach, and GET /mjpeg streams a camera as multipart JPEG
// frames of a blank placeholder image, which GStreamer's jpegenc encodes when the simulator starts.
using System.Diagnostics;
using System.Text;

using var encoder = Process.Start(new ProcessStartInfo("gst-launch-1.0",
    ["-q", "videotestsrc", "num-buffers=1", "pattern=black", "!", "video/x-raw,width=320,height=240", "!", "jpegenc", "!", "fdsink", "fd=1"])
    { RedirectStandardOutput = true })!;
using var jpeg = new MemoryStream();
encoder.StandardOutput.BaseStream.CopyTo(jpeg);
encoder.WaitForExit();
var frame = jpeg.ToArray();
var header = Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Length}\r\n\r\n");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/mjpeg", async (HttpContext http) =>
{
    http.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
    var aborted = http.RequestAborted;
    while (!aborted.IsCancellationRequested)
    {
        await http.Response.Body.WriteAsync(header, aborted);
        await http.Response.Body.WriteAsync(frame, aborted);
        await http.Response.Body.WriteAsync("\r\n"u8.ToArray(), aborted);
        await http.Response.Body.FlushAsync(aborted);
        await Task.Delay(100, aborted);
    }
});

app.Run($"http://localhost:{Inside.Port(8080)}");
