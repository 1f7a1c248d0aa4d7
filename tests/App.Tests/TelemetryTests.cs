/*
 * Tests the telemetry path end to end, then the rules it rests on. A JSON line sent over TCP
 * reaches DcsConnection, which fills ContactClassifier.LatestState. HealthCheck grades that state
 * together with the files on disk, and DonorMapServer serves donor coverage computed from the same
 * state. The later tests call the classifier, range, grading, log and math rules directly with
 * fixed inputs. Tests that open a socket first call WaitUntilFree, which StartupFlowTests also
 * uses, because each test needs port 31488 or 31487 to itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using App.HookInstaller;
using DcsControls;
using DcsWebDatalink;
using Xunit;
using static DcsWebDatalink.ContactClassifier;

namespace App.Tests;

public class TelemetryTests
{
    /// <summary>
    /// Goes five folders up from the test output folder to the repository root, where the stubs
    /// folder with run.sh and scenario.lua sits.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    /// <summary>
    /// Grading and staleness are given this fixed UTC instant instead of the clock, so log ages and
    /// thresholds give the same results on every run.
    /// </summary>
    static readonly DateTime Now = new(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc);

    // --- jobs ---------------------------------------------------------------------------------

    [Fact]
    public void TelemetryLineReachesLatestState()
    {
        var classifier = new ContactClassifier();
        // The connection must be listening before the client below connects, which is why
        // StartConnection waits for the port and starts it first.
        using var connection = StartConnection(classifier);
        using var dcs = new TcpClient("127.0.0.1", 31488);
        // AutoFlush sends each Write at once; otherwise the text could stay in the writer's buffer
        // and the WaitFor below would time out.
        var send = new StreamWriter(dcs.GetStream()) { AutoFlush = true };
        // A red ownship: red contacts are friendly, blue ones hostile. A bad line is skipped.
        send.Write("not json\n{\"ownship\":{\"name\":\"MiG-29S\",\"type\":\"1,1,1,50\",\"alt\":1000,\"hdg\":-1.5707963267948966,\"coalition\":1},"
            + "\"contacts\":[{\"name\":\"Su-27\",\"coalition\":1},{\"name\":\"F-16C_50\",\"hdg\":3.141592653589793,\"lat\":42.1,\"lon\":41.5,\"coalition\":2},{\"name\":\"Dry-cargo ship-1\",\"coalition\":0}]}\n");
        // The "not json" line comes first, so reaching a state also shows that a bad line doesn't
        // close the connection.
        WaitFor(() => classifier.LatestState != null);

        var state = classifier.LatestState!;
        Assert.True(connection.IsDcsConnected);
        // Altitude 1000 arrives as 3280.84 ft (1000 × 3.28084), and heading −π/2 radians comes out
        // as 270 degrees, wrapped into 0 to 360 instead of −90.
        Assert.Equal(("MiG-29S", "1,1,1,50", 3280.84, 270.0), (state.Ownship!.Name, state.Ownship.TypeKey, Math.Round(state.Ownship.AltitudeFt, 6), Math.Round(state.Ownship.HeadingDeg!.Value, 6)));
        // Contacts keep the order they were sent in, and the coalition values become SideCode
        // unchanged.
        Assert.Equal(new[] { 1, 2, 0 }, state.Contacts.Select(c => c.SideCode));
        Assert.Equal((42.1, 41.5, 180.0), (state.Contacts[1].Lat!.Value, state.Contacts[1].Lon!.Value, Math.Round(state.Contacts[1].HeadingDeg!.Value, 6)));
        // The Su-27 was sent without "hdg", so its heading stays null rather than 0.
        Assert.Null(state.Contacts[0].HeadingDeg);
        Assert.Equal("MiG-29S", connection.Reader.HealthSnapshot().OwnshipName);
    }

    [Fact]
    public void StandInExportReachesHealthCheckRunAndDisconnects()
    {
        var savedGames = TestEnvironment.NewFolder();
        HookInstaller2.InstallHookFiles(savedGames);
        var gameFolder = TestEnvironment.NewFolder();
        // An empty bin/DCS.exe is enough for the game folder that HealthCheck is given.
        Directory.CreateDirectory(Path.Combine(gameFolder, "bin"));
        File.WriteAllText(Path.Combine(gameFolder, "bin", "DCS.exe"), "");
        var settings = new AppSettings { DcsGameFolder = gameFolder, DcsSavedGamesFolder = savedGames };
        var classifier = new ContactClassifier();
        using var connection = StartConnection(classifier);
        // Started in the background of a shell: Mono keeps naming a child it started after the
        // name it started ("sh"), even once run.sh has become the DCS process.
        using var dcs = Process.Start(new ProcessStartInfo("sh", $"-c '\"{Repo}/stubs/dcs/run.sh\" \"{savedGames}\" \"{Repo}/stubs/dcs/scenario.lua\" 4 & wait'") { UseShellExecute = false })!;
        // Both conditions are needed: the report below needs a live connection and a parsed
        // ownship.
        WaitFor(() => connection.IsDcsConnected && classifier.LatestState != null);
        var report = HealthCheck.Run(settings, connection);

        Assert.Contains(new HealthStage("DCS running", HealthStatus.Pass, "DCS is running."), report.Stages);
        Assert.Contains(new HealthStage("F-15E detected", HealthStatus.Pass, "In an F-15E (F-15ESE)."), report.Stages);
        Assert.Contains(report.Stages, s => s.Name == "Export & hook" && s.Status == HealthStatus.Pass);
        // The dialog shows the report as text in its one TextBox, with each stage written as
        // "[STATUS] name".
        using var dialog = new HealthReportDialog(report);
        Assert.Contains("[PASS] F-15E detected", dialog.Controls.OfType<TextBox>().Single().Text);
        // The ownship is left out of the contacts.
        Assert.Equal(new[] { "Dry-cargo ship-1", "E-3A", "F-16C_50", "MiG-29S", "Patriot str" },
            classifier.LatestState!.Contacts.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal));

        // The script is run with a count of 4 and must end by itself within 10 s; once it exits,
        // the connection has to drop and LatestState has to go back to null.
        Assert.True(dcs.WaitForExit(10000));
        WaitFor(() => !connection.IsDcsConnected && classifier.LatestState == null, seconds: 5);
    }

    [Fact]
    public void DonorsEndpointListsDonorsAndCoverage()
    {
        var classifier = new ContactClassifier();
        // LatestState is set directly, so the server is tested without any DCS connection.
        classifier.LatestState = new ContactState(Unit("F-15ESE", "1,1,1,300", 42.0, 41.5, side: 1), new[]
        {
            Unit("E-3A", "1,1,5,26", 41.0, 41.5, side: 1, altFt: 30000, hdg: 90),
            Unit("F-16C_50", "1,1,1,275", 42.1, 41.5, side: 1, hdg: 20),
            Unit("Patriot str", "2,16,101,34", 41.8, 41.7, side: 1),
            Unit("F-15C", "1,1,1,6", 42.0, 41.6, side: 1),               // fighter without heading: a contact
            Unit("MiG-29S", "1,1,1,50", 42.7, 41.6, side: 2),
            Unit("Dry-cargo ship-1", "3,12,11,0", 50.0, 41.2, side: 0),  // beyond every donor
        });
        WaitUntilFree(31487);
        // Start2 can return null, which the next line rules out before any request is made.
        using var server = DonorMapServer.Start2(classifier, enabled: true);
        Assert.NotNull(server);
        using var web = new WebClient();

        var root = JsonDocument.Parse(web.DownloadString("http://127.0.0.1:31487/debug/donors")).RootElement;
        var donors = root.GetProperty("donors").EnumerateArray().ToDictionary(d => d.GetProperty("name").GetString()!);
        // Only the E-3A, F-16C_50 and Patriot str count as donors. The F-15C has no heading and
        // stays a contact, and the MiG-29S and the ship are contacts too.
        Assert.Equal(new[] { "E-3A", "F-16C_50", "Patriot str" }, donors.Keys);
        // A fighter donor reports its own heading and a 45-degree half-angle for its nose cone.
        Assert.Equal((20.0, 45.0), (donors["F-16C_50"].GetProperty("headingDeg").GetDouble(), donors["F-16C_50"].GetProperty("halfAngleDeg").GetDouble()));
        // A null half-angle for the E-3A goes with coverage that doesn't depend on heading.
        Assert.Equal(JsonValueKind.Null, donors["E-3A"].GetProperty("halfAngleDeg").ValueKind);
        // The ship sits at latitude 50, beyond every donor's range, so it alone is uncovered. The
        // ownship is missing from this list.
        Assert.Equal(new[] { "F-15C:True", "MiG-29S:True", "Dry-cargo ship-1:False" }, root.GetProperty("contacts").EnumerateArray()
            .Select(c => $"{c.GetProperty("name").GetString()}:{c.GetProperty("coveredByDonor").GetBoolean()}"));
        Assert.Contains("<canvas", web.DownloadString("http://127.0.0.1:31487/"));

        classifier.LatestState = null;
        // With no state the endpoint still answers, with a null ownship and empty arrays instead
        // of an error.
        Assert.Equal("{\"ownship\":null,\"donors\":[],\"contacts\":[]}", web.DownloadString("http://127.0.0.1:31487/debug/donors"));
    }

    // --- the rules they rest on ---------------------------------------------------------------

    [Theory]
    [InlineData("Dry-cargo ship-1", "3,12,11,0", ContactClass.Ship)]
    [InlineData("Patriot str", "2,16,101,34", ContactClass.Ewr)]
    [InlineData("A-50 AWACS", "1,1,5,0", ContactClass.Awacs)]
    [InlineData("e-3a", "1,1,5,26", ContactClass.AirborneRadar)]
    [InlineData("F-16C_50", "1,1,1,275", ContactClass.Fighter)]
    [InlineData("UH-1H", "1,2,6,0", ContactClass.Other)]
    [InlineData("F-16C_50", null, ContactClass.Other)]
    public void ClassifyFollowsTypeLevelsThenName(string name, string? type, ContactClass expected) =>
        Assert.Equal(expected, Classify(new ContactDto { Name = name, TypeKey = type }));

    [Fact]
    public void BearingFromOffsetIsClockwiseFromNorthBelow360()
    {
        // The offsets are (x north, z east) pairs, and bearings run clockwise from north: (0, 1)
        // gives 90 and (0, −1) gives 270.
        Assert.Equal(new[] { 0.0, 90.0, 180.0, 270.0 }, new[] { (1, 0), (0, 1), (-1, 0), (0, -1) }.Select(o => BearingFromOffset(o.Item1, o.Item2)));
        // A z just below zero would give a bearing a hair under 360. It has to come back as 0.0 so
        // that bearings stay in [0, 360).
        Assert.Equal(0.0, BearingFromOffset(1, -1e-300));
    }

    [Fact]
    public void AewRangeFollowsAltitudeUpToTheTypeCap()
    {
        // The type key is fixed, so only the name and the altitude change the range.
        double Range(string name, double altFt) => DonorRangeCalculator.GetDonorRange(Unit(name, "1,1,5,26", 0, 0, 1, altFt));
        // At 9000 ft the formula would give 1.23 × √9000 ≈ 116.7, yet the result is 0, so low
        // altitudes get no range at all.
        Assert.Equal(0.0, Range("E-3A", 9000));
        Assert.Equal(1.23 * Math.Sqrt(25000), Range("E-3A", 25000), 6);
        // At 40000 ft the formula gives 1.23 × 200 = 246, which the E-3A cap cuts to 225. The E-2C
        // below is capped at 200.
        Assert.Equal(225.0, Range("E-3A", 40000));
        Assert.Equal(200.0, Range("E-2C", 40000));
    }

    [Fact]
    public void FighterCoversItsNoseConeAndCollocatedContacts()
    {
        // Donor and target share a latitude and longitude, so coverage rests only on the target's
        // x/z offset in metres and the donor's heading.
        bool Covers(double heading, double x, double z) => DonorRangeCalculator.IsCoveredByDonors(
            Unit("MiG-29S", "1,1,1,50", 42.0, 41.5, side: 2, x: x, z: z),
            new[] { Unit("F-16C_50", "1,1,1,275", 42.0, 41.5, side: 1, hdg: heading) });
        Assert.True(Covers(20, 10000, 0));       // 20 degrees off the nose
        Assert.True(Covers(350, 10000, 3000));   // bearing 17 against heading 350: across north
        Assert.False(Covers(20, 0, 10000));      // bearing 90
        Assert.False(Covers(20, -10000, 0));     // behind
        Assert.True(Covers(20, -60, 0));         // behind but within 100 m
    }

    [Fact]
    public void SurfaceDonorTableTakesTheFirstRowThatMatches()
    {
        // Rows are matched by name and type key in order. The same name "Hawk sr" gets 125 with
        // one key and 75 with another, and a ship gets 0.
        double Range(string name, string? type) => DonorRangeCalculator.GetDonorRange(new ContactDto { Name = name, TypeKey = type });
        Assert.Equal(125.0, Range("Hawk sr", "2,16,101,34"));   // the Patriot row comes before Hawk
        Assert.Equal(75.0, Range("Hawk sr", "2,16,101,39"));
        Assert.Equal(150.0, Range("FPS-117 Dome", "2,16,101,1"));
        Assert.Equal(0.0, Range("Dry-cargo ship-1", "3,12,11,0"));
    }

    [Fact]
    public void GradeVerdictTakesFirstFailThenNotRunningThenFirstWarn()
    {
        string Verdict(HealthInputs x) => HealthCheck.Grade(x, Now).Verdict;
        // Only the first artifact is Missing, and that alone should make deploy grade as a
        // failure.
        var stale = new DeployStatus(ArtifactState.Missing, ArtifactState.Current, ArtifactState.Current, ArtifactState.Current, true);

        // A folder that isn't configured stops grading after a single stage, and that stage's
        // detail becomes the verdict.
        var unconfigured = HealthCheck.Grade(Inputs() with { Configured = false }, Now);
        Assert.Equal(unconfigured.Stages.Single().Detail, unconfigured.Verdict);
        // The deploy failure wins over the warning that a MiG-29S ownship would raise.
        Assert.StartsWith("Some DCS files are out of date", Verdict(Inputs(ownship: "MiG-29S") with { Deploy = stale }));
        // With no failure, DCS not running wins over the overlay warning.
        Assert.StartsWith("You're set up", Verdict(Inputs(OverlayLogFacts.NotFound) with { DcsRunning = false }));
        Assert.Contains("startup line in your Export.lua", Verdict(Inputs(OverlayLogFacts.NotFound) with { HookConnected = false, HookDeployIssue = DeployIssue.ExportEntryProblem }));
        Assert.Equal("Everything looks healthy.", Verdict(Inputs()));
    }

    [Fact]
    public void OverlayStageGradesLogFreshnessVersionAndSharedMemory()
    {
        string Overlay(OverlayLogFacts log, bool running = true)
        {
            // The overlay stage is always taken as the last stage of the report.
            var stage = HealthCheck.Grade(Inputs(log) with { DcsRunning = running }, Now).Stages.Last();
            return $"{stage.Status}: {stage.Detail}";
        }
        // The good log was written at Now, and its version 1.0.0 matches the app version in
        // Inputs, with shared memory opened "rw".
        var good = Log();
        Assert.StartsWith("Pass: Overlay loaded and reading shared data (rw)", Overlay(good));
        Assert.StartsWith("Warn: The overlay hasn't loaded into DCS yet", Overlay(OverlayLogFacts.NotFound));
        // Two hours old is earlier than the Now minus one hour that Inputs passes, so the log
        // counts as left over from an earlier session.
        Assert.StartsWith("Warn: The overlay hasn't loaded this DCS session", Overlay(good with { LastWriteUtc = Now.AddHours(-2) }));
        Assert.StartsWith("Warn: The overlay is out of date (overlay v1.0.1", Overlay(good with { AppVersion = "1.0.1" }));
        Assert.StartsWith("Warn: The overlay is loaded but hasn't shown data", Overlay(good with { MmfOpened = false }));
        Assert.StartsWith("Warn: No overlay log yet", Overlay(OverlayLogFacts.NotFound, running: false));
        // A null version is shown as "v?" instead of failing the stage.
        Assert.StartsWith("Pass: Last DCS session loaded the overlay (v?)", Overlay(good with { AppVersion = null }, running: false));
    }

    [Fact]
    public void ReadOverlayLogKeepsTailAndCrashApart()
    {
        var savedGames = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(savedGames, "Logs"));
        // The CRLF endings here must come back as "\n" in the Tail asserted below.
        File.WriteAllText(Path.Combine(savedGames, "Logs", "modernf15e_overlay.log"),
            "10:00 app v1.0.0 init thread start (pid=4242)\r\n10:01 mmf: opened Local\\WDL_MFD (ro)\r\n"
            + "10:02 MODSCAN-INJECTOR reshade\r\n10:03 FATAL CRASH in d3d11.dll\r\n10:04 last line\r\n");

        var log = HealthCheck.ReadOverlayLog(savedGames);

        // The version, the shared-memory mode in parentheses and the pid come from separate lines
        // of the log.
        Assert.Equal(("1.0.0", true, "ro", 4242), (log.AppVersion, log.MmfOpened, log.MmfMode, log.Pid!.Value));
        Assert.Equal("10:03 FATAL CRASH in d3d11.dll", log.Crash);
        Assert.EndsWith("10:03 FATAL CRASH in d3d11.dll\n10:04 last line", log.Tail);
        // Injector lines are collected with a two-space indent.
        Assert.Equal("  MODSCAN-INJECTOR reshade", log.Injectors);
        // The crash line is carried into the report text as the faulting module.
        Assert.Contains("** FAULTING MODULE: 10:03 FATAL CRASH in d3d11.dll", HealthCheck.Grade(Inputs(log), Now).ReportText);
    }

    [Fact]
    public void TypeCodeMapChecksTheVariantTableFirst()
    {
        Assert.True(TypeCodeMap.TryGetCode("MiG-29S", out var variant));
        Assert.True(TypeCodeMap.TryGetCode("MiG-29G", out var general));
        // MiG-29S matches the variant table and gets "29". MiG-29G falls through to the general
        // table and gets "SB".
        Assert.Equal(("29", "SB"), (variant, general));
        Assert.False(TypeCodeMap.TryGetCode("Unknown-1", out _));
    }

    [Fact]
    public void IsStaleAfterTheWindowAndNeverForMissingOrFutureTimes()
    {
        // A null time is never stale.
        Assert.False(TimeThresholds.IsStale(null, Now, false));
        // The third argument chooses the window: 5 s when false (−5 s fresh, −6 s stale) and 10 s
        // when true (−6 s fresh, −11 s stale). A time in the future never counts as stale.
        Assert.False(TimeThresholds.IsStale(Now.AddSeconds(-5), Now, false));
        Assert.True(TimeThresholds.IsStale(Now.AddSeconds(-6), Now, false));
        Assert.False(TimeThresholds.IsStale(Now.AddSeconds(-6), Now, true));
        Assert.True(TimeThresholds.IsStale(Now.AddSeconds(-11), Now, true));
        Assert.False(TimeThresholds.IsStale(Now.AddSeconds(30), Now, false));
    }

    [Fact]
    public void GeoMathDistanceBearingAndWrap()
    {
        // One degree of latitude along a meridian gives 60.04 to two decimals.
        Assert.Equal(60.04, GeoMath.HaversineDistance(0, 0, 1, 0), 2);
        Assert.Equal((90.0, 270.0), (Math.Round(GeoMath.InitialBearing(0, 0, 0, 1), 9), Math.Round(GeoMath.InitialBearing(0, 0, 0, -1), 9)));
        // Angles are wrapped into (−180, 180]: 190 becomes −170, and both −180 and 540 become 180.
        Assert.Equal(new[] { -170.0, 170.0, 180.0, 180.0 }, new[] { 190.0, -190.0, -180.0, 540.0 }.Select(GeoMath.NormalizeAngle180));
    }

    // --- helpers ------------------------------------------------------------------------------

    static ContactDto Unit(string name, string type, double lat, double lon, int side = 0, double altFt = 20000,
        double? hdg = null, double x = 0, double z = 0) =>
        new() { Name = name, TypeKey = type, Lat = lat, Lon = lon, SideCode = side, AltitudeFt = altFt, HeadingDeg = hdg, X = x, Z = z };

    /// <summary>
    /// The overlay log is found, written at Now, has version 1.0.0 and opened shared memory "rw",
    /// which is the passing case the tests vary with "with".
    /// </summary>
    static OverlayLogFacts Log() => new(true, Now, "1.0.0", true, "rw", "tail", "", "");

    /// <summary>
    /// By default every input passes and the ownship is an F-15ESE, so each test changes just the
    /// one field it checks.
    /// </summary>
    static HealthInputs Inputs(OverlayLogFacts? log = null, string ownship = "F-15ESE") =>
        new(true, new DeployStatus(ArtifactState.Current, ArtifactState.Current, ArtifactState.Current, ArtifactState.Current, true),
            true, true, ownship, log ?? Log(), "1.0.0", Now.AddHours(-1), DeployIssue.None);

    /// <summary>Starts a DcsConnection once the port is free (another program may hold it for a while).</summary>
    static DcsConnection StartConnection(ContactClassifier classifier)
    {
        WaitUntilFree(31488);
        var connection = new DcsConnection(classifier);
        // The caller owns the connection and disposes it with "using".
        connection.Start();
        return connection;
    }

    internal static void WaitUntilFree(int port)
    {
        // The port is probed every 250 ms for up to 60 s.
        for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(250))
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            // Once the deadline passes, the filter turns false and the SocketException reaches the
            // test instead of being swallowed.
            try { probe.Start(); probe.Stop(); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        // The condition is polled every 50 ms, and the test fails with "timed out" once the
        // deadline passes.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < until, "timed out");
    }
}
