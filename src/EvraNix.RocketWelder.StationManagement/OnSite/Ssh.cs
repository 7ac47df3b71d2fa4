using System.Diagnostics;
using EvraNix.StationManagement.Docker;

namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>
/// Talking to a station over ssh: running commands there and pulling folders back to this
/// machine with <c>rsync</c> over ssh.
/// </summary>
internal sealed class Ssh(string target)
{
    /// <summary>
    /// Never a password prompt — a station nobody is at can't answer one, it just hangs —
    /// and never wait long for a host that isn't there.
    /// </summary>
    static readonly string[] Options =
    [
        "-o", "BatchMode=yes",
        "-o", "ConnectTimeout=12",
        "-o", "ServerAliveInterval=5",
        "-o", "ServerAliveCountMax=3",
    ];

    /// <summary>
    /// rsync on the station runs as root; <c>sudo -n</c> fails instead of asking for a password.
    /// </summary>
    public const string RemoteRsync = "sudo -n rsync";

    public string Target { get; } = target;

    /// <summary>
    /// What <c>ssh &lt;target&gt; &lt;command&gt;</c> runs — built as arguments, never pasted into a
    /// local shell.
    /// </summary>
    public static List<string> SshArguments(string target, string command) => [..Options, target, command];

    /// <summary>
    /// <c>-rlt</c>, not <c>-a</c>: recursive, keeping links and times, without carrying
    /// permissions or owners.
    /// </summary>
    public static List<string> RsyncArguments(
        string target, string remotePath, string localDir, IReadOnlyList<string> exclude, bool delete)
    {
        var args = new List<string> { "-rlt" };
        // With --delete, local files the station no longer has are removed, so localDir must hold
        // nothing but this copy.
        if (delete) args.Add("--delete");
        foreach (var pattern in exclude)
        {
            args.Add("--exclude");
            args.Add(pattern);
        }
        // rsync on the station starts through sudo -n. Without a passwordless sudo rule the copy
        // fails instead of waiting at a prompt.
        args.Add($"--rsync-path={RemoteRsync}");
        args.Add("-e");
        // rsync splits the -e value on whitespace, so the same ssh options apply as for Run, and
        // no option can contain a space.
        args.Add("ssh " + string.Join(' ', Options));
        // Whether remotePath ends in '/' decides whether its contents or the folder itself land in
        // localDir.
        args.Add(target + ":" + remotePath);
        args.Add(localDir.EndsWith('/') ? localDir : localDir + "/");  // trailing slash: contents, not the folder
        return args;
    }

    /// <summary>
    /// A failing command comes back as a result and is not thrown, so callers must check Ok.
    /// </summary>
    public Task<CliResult> Run(string command) => Execute("ssh", SshArguments(Target, command));

    /// <summary>Runs a command that must work; throws with its output otherwise.</summary>
    public async Task<string> RunOrThrow(string what, string command)
    {
        var result = await Run(command);
        if (!result.Ok) throw new InvalidOperationException($"{what} on {Target} failed ({result.ExitCode}): {result.Output}");
        return result.Output;
    }

    /// <summary>
    /// Copies <paramref name="remotePath"/> into <paramref name="localDir"/>, creating the local
    /// folder first; throws with rsync's output when the copy fails.
    /// </summary>
    public async Task RsyncFrom(string what, string remotePath, string localDir,
        IReadOnlyList<string>? exclude = null, bool delete = true)
    {
        // Created here so the destination exists before rsync writes into it.
        Directory.CreateDirectory(localDir);
        var result = await Execute("rsync", RsyncArguments(Target, remotePath, localDir, exclude ?? [], delete));
        if (!result.Ok) throw new InvalidOperationException($"copying {what} from {Target}:{remotePath} failed ({result.ExitCode}): {result.Output}");
    }

    /// <summary>One way every ssh/rsync here runs a command: capture, never inherit.</summary>
    internal static async Task<CliResult> Execute(string executable, IEnumerable<string> args)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument unquoted and unparsed. The remote command reaches ssh
        // as one argument.
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"could not start {executable}");
        // both, concurrently: reading one end until it closes while the other fills its buffer is a deadlock
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // ExitCode is read only after the wait, because reading it before exit throws.
        await process.WaitForExitAsync();
        var exitCode = process.ExitCode;
        // Stdout comes first, then stderr. They are not interleaved, so their relative order is
        // lost.
        var output = await stdout + await stderr;
        // Carriage returns are stripped and the text is trimmed, so messages look alike on every
        // platform.
        return new CliResult(exitCode, output.Replace("\r", "").Trim());
    }
}
