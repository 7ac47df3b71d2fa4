// Part of the docker stand-in (stubs/docker/docker): what a process it runs as a container sees of that
// container — the host port each published port listens on, its files under its root, where each mount
// is a link, and another container's name:port, reached at the port that container is published on.
using System.Diagnostics;

static class Inside
{
    // "9001=34567 5000=5000": container port = host port.
    static readonly Dictionary<int, int> Published = (Environment.GetEnvironmentVariable("DOCKER_PORTS") ?? "")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
        .ToDictionary(p => int.Parse(p[0]), p => int.Parse(p[1]));

    /// <summary>Where the container's <paramref name="port"/> listens: the host port it is published on, else its own.</summary>
    public static int Port(int port) => Published.GetValueOrDefault(port, port);

    /// <summary>The file or folder at <paramref name="inside"/> in the container.</summary>
    public static string Path(string inside) => Environment.GetEnvironmentVariable("DOCKER_ROOT") + inside;

    /// <summary>The URI with another container's name and port made localhost and its published port.</summary>
    public static Uri Reach(Uri uri)
    {
        if (uri.Host == "localhost") return uri;
        using var docker = Process.Start(new ProcessStartInfo("docker", ["port", uri.Host, $"{uri.Port}"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = docker.StandardOutput.ReadToEnd();
        var error = docker.StandardError.ReadToEnd();
        docker.WaitForExit();
        if (docker.ExitCode != 0) throw new IOException($"{uri.Host}:{uri.Port} cannot be reached: {error.Trim()}");
        return new UriBuilder(uri) { Host = "localhost", Port = int.Parse(output.Split('\n')[0].Split(':')[^1]) }.Uri;
    }
}
