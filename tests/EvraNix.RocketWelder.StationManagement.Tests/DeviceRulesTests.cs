/*
 * Unit tests, with no container, for station descriptions and for the rules that match them
 * against rw2's device roster. Bay() builds a three-device station and Track is a shared track
 * description. SimulatedBy turns a description into a twin registration, and Keeping narrows which
 * facts it carries. The twin's Match lists what was kept and what is not covered. RwDevices
 * helpers then compare the roster, pick devices to evict, and rewrite a Match for refused values,
 * earlier registrations or replacements.
 */
using EvraNix.StationManagement;
using EvraNix.StationManagement.Matching;

namespace EvraNix.RocketWelder.StationManagement.Tests;

public class DeviceRulesTests
{
    /// <summary>
    /// Travel 0..2400 is what Keeping turns into the TravelMinMm "0" and TravelMaxMm "2400"
    /// settings. The Replacing test expects this very instance back in the replacement.
    /// </summary>
    static readonly TrackDescription Track = new("track", "Güdel TMO", new Travel(0, 2400), 250, 0.1);
    /// <summary>
    /// Its "name:port" text is what the twin stores under the Endpoint property.
    /// </summary>
    static readonly Endpoint Simulator = new("sim", 8080);

    /// <summary>
    /// Returns a new station on each call with robot, track and torch in that order. The miss
    /// message below lists them in that same order, each with its model.
    /// </summary>
    static StationDescription Bay() => StationDescription.Named("bay1")
        .Device(new RobotDescription("robot", "ABB IRB 2600")).Device(Track).Device(new WelderDescription("torch", "Fronius TPS"));

    [Fact]
    public void A_station_describes_one_device_per_name_and_says_what_it_has_when_a_lookup_misses()
    {
        // Names are unique across device kinds: a welder may not take the name a track already
        // has.
        Assert.Throws<ArgumentException>(() => Bay().Device(new WelderDescription("track", "Fronius TPS")));
        // The lookup is by kind as well as name, so a camera named "track" misses even though a
        // track of that name is described.
        var e = Assert.Throws<KeyNotFoundException>(() => Bay().Camera("track"));
        Assert.Equal("station 'bay1' describes no camera named 'track'. It describes: robot (ABB IRB 2600), track (Güdel TMO), torch (Fronius TPS)", e.Message);
    }

    [Fact]
    public void Keeping_keeps_what_the_device_type_has_settings_for_and_reports_the_rest()
    {
        // Keeping takes description properties as lambdas. Travel maps onto SimulatorTrack
        // settings, and Name has no setting there.
        var twin = Track.SimulatedBy(new RwDeviceType("SimulatorTrack"), Simulator).Keeping(t => t.Travel, t => t.Name);

        Assert.Equal("0", twin.Properties["TravelMinMm"]);
        Assert.Equal("2400", twin.Properties["TravelMaxMm"]);
        Assert.Equal("sim:8080", twin.Properties["Endpoint"]);
        // One property can fill several settings. KeptKeys maps the lower-cased property name to
        // the keys it filled.
        Assert.Equal(["TravelMinMm", "TravelMaxMm"], twin.KeptKeys["travel"]);
        Assert.Equal(["travel"], twin.Match.Kept);
        // The described model's driver is never covered by a simulator. It is listed first, ahead
        // of each picked property the type has no setting for.
        Assert.Equal(["the Güdel TMO driver", "name (SimulatorTrack has no setting for it)"], twin.Match.NotCovered);
    }

    [Fact]
    public void Keeping_takes_only_a_property_of_the_description() =>
        Assert.Throws<ArgumentException>(() => Track.SimulatedBy(new RwDeviceType("SimulatorTrack"), Simulator).Keeping(t => t.ToString()));

    [Fact]
    public void A_camera_calibration_is_kept_when_bound_to_a_robot_and_reported_when_not()
    {
        // Calibration holds image width and height, two focal lengths, the principal point, and a
        // hand-eye pose (default here).
        var camera = new CameraDescription("cam", "Basler") { Calibration = new(640, 480, 500, 500, 320, 240, default) };
        var by = new RwDeviceType("MjpegCamera");
        // Only this twin is given a robot to bind the hand-eye to. The stream URL and sink port
        // 5000 are the same for both.
        var bound = camera.SimulatedBy(by, new Uri("http://sim:8080/mjpeg"), 5000, new DeviceRef("r1", "robot", "SimulatorRobot"));
        var unbound = camera.SimulatedBy(by, new Uri("http://sim:8080/mjpeg"), 5000);

        Assert.Equal(["calibration"], bound.Device.Match.Kept);
        Assert.Contains("calibration (no robot to bind the hand-eye to)", unbound.Device.Match.NotCovered);
        Assert.Empty(unbound.Device.Match.Kept);
        Assert.Equal("camera-cam", bound.PipelineName);
    }

    /// <summary>
    /// Builds a roster entry that is always Connected and has null as its last field.
    /// </summary>
    static RwDevice Listed(string id, string name, string type) => new(id, name, type, "Connected", null);

    [Fact]
    public void The_roster_is_compared_with_the_description_device_by_device()
    {
        // The third argument lists extra uncovered facts by device name, which is where the
        // robot's "its payload" comes from.
        var matches = RwDevices.Compare(Bay(),
            [Listed("1", "robot", "ABB IRB 2600"), Listed("2", "track", "SimulatorTrack"), Listed("3", "extra", "MjpegCamera")],
            new Dictionary<string, string[]> { ["robot"] = ["its payload"] });

        // Four cases. A matching type is real. The same name with another type is absent. A
        // described device that is unlisted is absent. A listed device that is not described is
        // still reported, as real by its type.
        Assert.Equal([
            "robot: real by ABB IRB 2600; keeps the station's own configuration; not covered: its payload",
            "track: absent; not covered: rw2 has it as SimulatorTrack, the station describes Güdel TMO",
            "torch: absent; not covered: not in rw2's roster",
            "extra: real by MjpegCamera; not covered: not in the station's description",
        ], matches.Select(m => m.ToString()));

        // Two roster entries with one name cannot be matched, so the device counts as absent and
        // both ids are named.
        var twice = RwDevices.Compare(StationDescription.Named("b").Device(Track), [Listed("1", "track", "X"), Listed("2", "track", "X")], new Dictionary<string, string[]>());
        Assert.Equal("track: absent; not covered: 2 devices of that name in rw2's roster: 1, 2", Assert.Single(twice).ToString());
    }

    [Fact]
    public void Only_devices_of_the_name_but_another_type_are_evicted()
    {
        var roster = new[] { Listed("1", "cam", "UsbCamera"), Listed("2", "cam", "MjpegCamera"), Listed("3", "robot", "UsbCamera") };
        // Only devices of the given name are candidates: id 3 has the type but not the name. A
        // null type evicts every device of the name.
        Assert.Equal(["1"], RwDevices.ToEvict(roster, "cam", "MjpegCamera").Select(d => d.Id));
        Assert.Equal(["1", "2"], RwDevices.ToEvict(roster, "cam", null).Select(d => d.Id));
    }

    [Fact]
    public void A_refusal_moves_the_retried_keys_from_kept_to_not_covered()
    {
        var match = Match.Simulated("track", "SimulatorTrack", ["travel", "speed"], ["the driver"]);
        // The refused key "Travel" removes the kept "travel", so the expectation matches keys
        // without regard to case. The entry moves to NotCovered with rw2's answer.
        var refused = RwDevices.Refused(match, ["Travel"], "400 BadRequest");
        Assert.Equal(["speed"], refused.Kept);
        Assert.Equal(["the driver", "travel (rw2 refused: 400 BadRequest)"], refused.NotCovered);
        // A refusal that names nothing kept returns the same Match instance.
        Assert.Same(match, RwDevices.Refused(match, ["tolerance"], "400"));
    }

    [Fact]
    public void A_device_registered_by_an_earlier_run_cannot_confirm_what_it_keeps()
    {
        // Every kept entry becomes uncovered, because an earlier registration cannot show which
        // values rw2 took.
        var unverifiable = RwDevices.Unverifiable(Match.Simulated("track", "SimulatorTrack", ["travel"], []));
        Assert.Empty(unverifiable.Kept);
        Assert.StartsWith("travel (registered by an earlier run;", Assert.Single(unverifiable.NotCovered));
    }

    [Fact]
    public void A_replacement_is_recorded_as_replacing_the_type_it_evicted()
    {
        var twin = Track.SimulatedBy(new RwDeviceType("SimulatorTrack"), Simulator);
        // Replacing records the evicted type in By and keeps the description. A null evicted type
        // returns the twin unchanged.
        var replacing = RwDevices.Replacing(twin, "GudelTrack");
        Assert.Equal("the station's GudelTrack replaced by SimulatorTrack", replacing.Match.By);
        Assert.Same(Track, replacing.Description);
        Assert.Same(twin, RwDevices.Replacing(twin, null));
    }
}
