/*
 * Each test starts the built helper under mono with LHM_ROOT pointing at a fake tree in its own
 * temp folder, reads its stdout line by line and checks the JSON messages (started, snapshot,
 * error, stopped) and the exit code. Start must run before Line or Next, because they read the
 * _out it sets. Dispose then ends the helper and removes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

// Each test starts the built helper under Mono, as its parent application does, on a fake /proc and /sys.
public class HelperTests : IDisposable
{
    // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/
    static readonly DirectoryInfo Out = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
    /// <summary>
    /// Four Parent steps climb from net10.0 past the configuration, bin and tests folders to the
    /// folder above tests. Out.Parent.Name reuses the configuration name, so a Debug test run finds
    /// src/bin/Debug/net48.
    /// </summary>
    static readonly string Exe = Path.Combine(Out.Parent.Parent.Parent.Parent.FullName, "src/bin", Out.Parent.Name, "net48/TitanMaxMonitor.exe");
    /// <summary>
    /// Passed as --parent so the helper watches the test process itself, which stays alive for the
    /// whole test.
    /// </summary>
    static readonly string Me = Environment.ProcessId.ToString();
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh fake tree that no other test
    /// shares.
    /// </summary>
    readonly string Root = Directory.CreateTempSubdirectory().FullName;
    Process _helper;
    StreamReader _out;   // no BOM detection: a parent sees every byte

    public HelperTests()
    {
        // Two "cpu MHz" lines give the sensors CPU Core #1 and #2, numbered from 1 because the
        // load sensor comes first. Meminfo gives load (1000-250)/1000*100 = 75. Hwmon files sort
        // as fan1, in0, power1, temp1, so the SuperIO temperature is sensor 3. The chip names give
        // top-level order Cpu, Memory, Storage (nvme), Gpu (amdgpu), Motherboard, with nct6775
        // under it.
        Write("proc/cpuinfo", "model name\t: Fake CPU\ncpu MHz\t\t: 1000.5\nmodel name\t: Fake CPU\ncpu MHz\t\t: 2000\n");
        Write("proc/stat", "cpu  100 0 100 800 0 0 0 0 0 0\n");
        Write("proc/meminfo", "MemTotal: 1000 kB\nMemAvailable: 250 kB\n");
        Write("sys/class/dmi/id/board_name", "Board \"X\"\n");
        Write("sys/class/hwmon/hwmon0/name", "nct6775\n");
        Write("sys/class/hwmon/hwmon0/temp1_input", "45678\n");
        Write("sys/class/hwmon/hwmon0/temp1_label", "SYSTIN\n");
        Write("sys/class/hwmon/hwmon0/fan1_input", "1200\n");
        Write("sys/class/hwmon/hwmon0/in0_input", "1000\n");
        Write("sys/class/hwmon/hwmon0/power1_input", "5000000\n");
        Write("sys/class/hwmon/hwmon1/name", "nvme\n");
        Write("sys/class/hwmon/hwmon1/temp1_input", "40000\n");
        Write("sys/class/hwmon/hwmon2/name", "amdgpu\n");
        Write("sys/class/hwmon/hwmon2/temp1_input", "50000\n");
    }

    public void Dispose()
    {
        // Ends a helper that is still running so that no mono process outlives the test before its
        // tree is deleted.
        if (!_helper.HasExited) _helper.Kill();
        Directory.Delete(Root, true);
    }

    void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path)));
        File.WriteAllText(Path.Combine(Root, path), text);
    }

    void Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Exe);
        foreach (var a in args) info.ArgumentList.Add(a);
        // Points the stub library at the fake tree instead of the real /proc and /sys.
        info.Environment["LHM_ROOT"] = Root;
        _helper = Process.Start(info);
        // Decodes the raw bytes itself, so a BOM or any stray byte would show up and break the
        // exact string comparisons.
        _out = new StreamReader(_helper.StandardOutput.BaseStream, new UTF8Encoding(false), false);
    }

    string Line()
    {
        // Waits at most 10 s. A null result means stdout ended, which also fails, so callers
        // always get a real line.
        var line = _out.ReadLineAsync();
        Assert.True(line.Wait(10000), "no line within 10 s");
        Assert.NotNull(line.Result);
        return line.Result;
    }

    JsonElement Next()
    {
        return JsonDocument.Parse(Line()).RootElement;
    }

    static double? Value(JsonElement hw, int sensor)
    {
        var v = hw.GetProperty("sensors")[sensor].GetProperty("value");
        // A JSON null maps to null, as for CPU load in the first snapshot, which has only one
        // proc/stat reading.
        return v.ValueKind == JsonValueKind.Null ? null : v.GetDouble();
    }

    static JsonElement Hardware(JsonElement snapshot, int i)
    {
        Assert.Equal("snapshot", snapshot.GetProperty("type").GetString());
        return snapshot.GetProperty("hardware")[i];
    }

    [Fact]
    public void J1_StartedCountsTopLevelHardware()
    {
        Start("--interval", "1000", "--parent", Me);
        // Five: Cpu, Memory, nvme, amdgpu and Motherboard. The SuperIO chip counts only as
        // sub-hardware.
        Assert.Equal("{\"type\":\"started\",\"hardwareCount\":5}", Line());
    }

    [Fact]
    public void J2_SnapshotHoldsTheTreeFilteredRoundedAndEscaped()
    {
        Start("--interval", "250", "--parent", Me);
        // Skips the started line.
        Line();
        var s = Next();
        Assert.Equal("snapshot", s.GetProperty("type").GetString());
        string stamp = s.GetProperty("timestamp").GetString();
        Assert.EndsWith("Z", stamp);
        // The timestamp must be UTC, marked with Z, and within a minute of the test's clock.
        Assert.True((DateTime.UtcNow - DateTime.Parse(stamp).ToUniversalTime()).Duration() < TimeSpan.FromMinutes(1));
        // The expected values trace the fixture: temp1 45678/1000 = 45.678 shows as 45.68, in0
        // 1000/1000 = 1, power1 5000000/1000000 = 5. Memory Used is absent, so the helper leaves
        // that sensor out. The quotes in the board name must come out escaped.
        Assert.Equal("[{\"hardwareType\":\"Cpu\",\"name\":\"Fake CPU\",\"sensors\":[{\"kind\":\"Load\",\"name\":\"CPU Total\",\"value\":null},"
            + "{\"kind\":\"Clock\",\"name\":\"CPU Core #1\",\"value\":1000.5},{\"kind\":\"Clock\",\"name\":\"CPU Core #2\",\"value\":2000}],\"subHardware\":[]},"
            + "{\"hardwareType\":\"Memory\",\"name\":\"Memory\",\"sensors\":[{\"kind\":\"Load\",\"name\":\"Memory\",\"value\":75}],\"subHardware\":[]},"
            + "{\"hardwareType\":\"Storage\",\"name\":\"nvme\",\"sensors\":[{\"kind\":\"Temperature\",\"name\":\"temp1\",\"value\":40}],\"subHardware\":[]},"
            + "{\"hardwareType\":\"Gpu\",\"name\":\"amdgpu\",\"sensors\":[{\"kind\":\"Temperature\",\"name\":\"temp1\",\"value\":50}],\"subHardware\":[]},"
            + "{\"hardwareType\":\"Motherboard\",\"name\":\"Board \\\"X\\\"\",\"sensors\":[],\"subHardware\":[{\"hardwareType\":\"SuperIO\",\"name\":\"nct6775\",\"sensors\":["
            + "{\"kind\":\"Fan\",\"name\":\"fan1\",\"value\":1200},{\"kind\":\"Voltage\",\"name\":\"in0\",\"value\":1},"
            + "{\"kind\":\"Power\",\"name\":\"power1\",\"value\":5},{\"kind\":\"Temperature\",\"name\":\"SYSTIN\",\"value\":45.68}],\"subHardware\":[]}]}]",
            s.GetProperty("hardware").GetRawText());
    }

    [Theory]
    [InlineData("--interval", "x", "--parent", "1")]
    [InlineData("--interval", "250", "--parent", "-1")]
    public void J3_BadArgumentsGiveOneErrorAndExitCode1(params string[] args)
    {
        Start(args);
        // An unparsable interval and a negative parent both give this same single line, then
        // stdout ends and the exit code is 1.
        Assert.Equal("{\"type\":\"error\",\"message\":\"参数无效，期望 --interval <ms> --parent <pid>\"}", Line());
        Assert.Null(_out.ReadLine());
        _helper.WaitForExit();
        Assert.Equal(1, _helper.ExitCode);
    }

    [Fact]
    public void J4_HardwareThatCannotOpenGivesTheErrorAndExitCode1()
    {
        // Empties the tree so that proc/cpuinfo is missing and Open throws; the error message must
        // name that file.
        Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        Start("--interval", "250", "--parent", Me);
        var e = Next();
        Assert.Equal("error", e.GetProperty("type").GetString());
        Assert.Contains("cpuinfo", e.GetProperty("message").GetString());
        Assert.Null(_out.ReadLine());
        _helper.WaitForExit();
        Assert.Equal(1, _helper.ExitCode);
    }

    [Fact]
    public void J5_ParentEndingStopsTheHelper()
    {
        // A separate sleep process serves as the parent so that the test can end it while the
        // helper runs.
        using (var parent = Process.Start("sleep", "60"))
        {
            Start("--interval", "250", "--parent", parent.Id.ToString());
            Line();
            Next();
            parent.Kill();
            parent.WaitForExit();
        }
        string line;
        while ((line = Line()) != "{\"type\":\"stopped\"}") Assert.Equal("snapshot", JsonDocument.Parse(line).RootElement.GetProperty("type").GetString());
        Assert.True(_helper.WaitForExit(10000));
        Assert.Equal(0, _helper.ExitCode);
    }

    [Fact]
    public void J6_ClosedStdoutEndsTheHelperWithCode0()
    {
        Start("--interval", "250", "--parent", Me);
        Line();
        // Closing the reader closes the pipe, so the helper's next write fails, and that must end
        // it with code 0 rather than an error.
        _out.Close();
        Assert.True(_helper.WaitForExit(10000));
        Assert.Equal(0, _helper.ExitCode);
    }

    [Fact]
    public void J7_SingleExeLoadsTheLibraryFromItsResource()
    {
        // With no DLL beside the exe, a started line shows that the library came from the exe's
        // embedded resource.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Exe), "LibreHardwareMonitorLib.dll")));
        Start("--interval", "250", "--parent", Me);
        Assert.Equal("started", Next().GetProperty("type").GetString());
    }

    [Fact]
    public void R1_StorageIsReReadOnlyEveryTenthTick()
    {
        Start("--interval", "250", "--parent", Me);
        Line();
        Next();
        // Both temperatures change after the first snapshot. The SuperIO value shows 46 on the
        // very next tick, while storage keeps 40 through tick 9 and shows 41 only on tick 10.
        Write("sys/class/hwmon/hwmon1/temp1_input", "41000\n");
        Write("sys/class/hwmon/hwmon0/temp1_input", "46000\n");
        for (int tick = 1; tick <= 10; tick++)
        {
            var s = Next();
            Assert.Equal(46, Value(Hardware(s, 4).GetProperty("subHardware")[0], 3));
            Assert.Equal(tick < 10 ? 40 : 41, Value(Hardware(s, 2), 0));
        }
    }

    [Fact]
    public void R2_FailingUpdateKeepsSubHardwareAndOtherDevicesGoing()
    {
        Start("--interval", "250", "--parent", Me);
        Line();
        Next();
        // Removing these files makes the GPU chip's Update and the motherboard's own Update throw,
        // because the board name path was fixed when the tree was built. The SuperIO chip under
        // the motherboard must still give the new 46.
        File.Delete(Path.Combine(Root, "sys/class/hwmon/hwmon2/temp1_input"));
        File.Delete(Path.Combine(Root, "sys/class/dmi/id/board_name"));
        Write("sys/class/hwmon/hwmon0/temp1_input", "46000\n");
        var s = Next();
        Assert.Equal(46, Value(Hardware(s, 4).GetProperty("subHardware")[0], 3));
    }

    [Fact]
    public void R3_IntervalUnder250IsRaisedTo250()
    {
        Start("--interval", "1", "--parent", Me);
        Line();
        var first = DateTime.Parse(Next().GetProperty("timestamp").GetString());
        Next();
        var third = DateTime.Parse(Next().GetProperty("timestamp").GetString());
        // An interval of 1 is raised to 250, so the two gaps between the first and third snapshots
        // total at least 500 ms. The check allows 50 ms of slack.
        Assert.True((third - first).TotalMilliseconds >= 450);
    }

    [Fact]
    public void R4_ArgumentsAreReadInPairs()
    {
        // Unknown flag skipped, later duplicates win, --parent 0 means no supervision.
        Start("--verbose", "yes", "--interval", "0", "--interval", "250", "--parent", "-1", "--parent", "0");
        // Parent 0 comes last and wins over -1, so the helper starts without the error of J3. It
        // keeps sending snapshots with no parent to watch.
        Assert.Equal("started", Next().GetProperty("type").GetString());
        Next();
        Assert.Equal("snapshot", Next().GetProperty("type").GetString());
    }
}
