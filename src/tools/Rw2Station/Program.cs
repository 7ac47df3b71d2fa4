// rw2-station <station-id> <ssh-target> --claim|--snapshot|--release|--status: takes a station out of
// service and gives it back. A refusal prints the station's reason and exits 1; wrong arguments exit 2.
using EvraNix.RocketWelder.StationManagement.OnSite;

// Takes exactly three arguments, the last one of four commands, then runs that command on a
// Station built from the id and ssh target and prints what it returns; only
// InvalidOperationException is caught, so any other exception escapes.
if (args is not [var id, var sshTarget, var command] || command is not ("--claim" or "--snapshot" or "--release" or "--status"))
{
    Console.Error.WriteLine("usage: rw2-station <station-id> <ssh-target> --claim|--snapshot|--release|--status");
    return 2;
}

var station = new Station(id, sshTarget);
try
{
    switch (command)
    {
        case "--claim":
            var claim = await station.Claim();
            Console.WriteLine($"{id}: claimed at {claim.ClaimedAt:yyyy-MM-dd HH:mm:ss}");
            // DefaultIfEmpty makes an empty list print "none" rather than nothing after the colon.
            Console.WriteLine($"pipelines to start again: {string.Join(", ", claim.RunningPipelines.Select(p => p.Name).DefaultIfEmpty("none"))}");
            Console.WriteLine($"programs: {string.Join("; ", claim.Programs.Select(p => $"{p}").DefaultIfEmpty("none"))}");
            break;
        case "--snapshot":
            Console.WriteLine($"{id}: snapshot in {(await station.Snapshot()).Root}");
            break;
        case "--release":
            await station.Release();
            break;
        // Only --status reaches this branch, since the pattern check at the top admits no other
        // command.
        default:
            Console.WriteLine(await station.Status());
            break;
    }
    return 0;
}
catch (InvalidOperationException refused)
{
    Console.Error.WriteLine(refused.Message);
    return 1;
}
