/*
 * Runs the built helper programs under mono as separate processes and checks their exit codes and
 * standard output. Run finds each executable from the test assembly's output folder, applies the
 * test's environment variables, and returns the exit code with the captured text. Support and
 * Location wrap Run, and Location parses the output as JSON. The location tests shape what the
 * helper sees through LOCATION_FIX and LOCATION_PERMISSION.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

public class HelperTests {
    // Runs a built helper under mono as a caller does: tests/bin/CONFIG/net10.0 -> PROJECT/bin/CONFIG/net48.
    static (int code, string output) Run(string project, string[] env, params string[] args) {
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        // From tests/bin/Debug/net10.0, four Parent steps reach the folder holding the tests
        // directory, and bin.Parent.Name supplies Debug, giving
        // PROJECT/bin/Debug/net48/PROJECT.exe there.
        var path = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, project, "bin", bin.Parent.Name, "net48", project + ".exe");
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(path);
        foreach (var a in args) start.ArgumentList.Add(a);
        // Removing inherited values means only the pairs a test passes reach the helper; unset
        // LOCATION_FIX means no device and unset LOCATION_PERMISSION means Granted.
        start.Environment.Remove("LOCATION_FIX");
        start.Environment.Remove("LOCATION_PERMISSION");
        // env is read as flat name, value pairs, so an odd length throws on env[i + 1].
        for (var i = 0; i < env.Length; i += 2) start.Environment[env[i]] = env[i + 1];
        using var p = Process.Start(start);
        // Reading all output before WaitForExit keeps a full pipe buffer from blocking the child.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    static (int, string) Support(params string[] args) => Run("SupportHelper", new string[0], args);

    static (int code, JsonElement json) Location(string arg, params string[] env) {
        var (code, output) = Run("LocationHelper", env, arg);
        return (code, JsonDocument.Parse(output).RootElement);
    }

    [Fact]
    public void ListPrintsJsonArray() {
        Assert.Equal((0, "[]"), Support("list"));
    }

    [Fact]
    public void CloseRefusesBadArgumentsIneligibleTargetsAndMissingProcesses() {
        Assert.Equal(2, Support("close", "abc", "1").Item1);
        Assert.Equal(2, Support("close", "1").Item1);
        using var self = Process.GetCurrentProcess();
        // This process is live and its start ticks match, yet exit 2 is still expected for this
        // ineligible target.
        Assert.Equal(2, Support("close", self.Id.ToString(), self.StartTime.ToUniversalTime().Ticks.ToString()).Item1);
        Assert.Equal(3, Support("close", int.MaxValue.ToString(), "1").Item1);
    }

    [Fact]
    public void SelfTestReportsUnavailableAndBadArgumentsExit2() {
        var (code, output) = Run("LocationHelper", new string[0], "--self-test");
        Assert.Equal(0, code);
        Assert.Matches("^\\{\"status\":\"unavailable\",\"at\":\\d+\\}\r?\n$", output);
        Assert.Equal((2, ""), Run("LocationHelper", new string[0], "--locate"));
    }

    [Fact]
    public void ReadReportsAvailableFix() {
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var (code, json) = Location("--read", "LOCATION_FIX", "51.5,-0.125,12.5,30");
        Assert.Equal(0, code);
        Assert.Equal("available", json.GetProperty("status").GetString());
        Assert.Equal(51.5, json.GetProperty("latitude").GetDouble());
        Assert.Equal(-0.125, json.GetProperty("longitude").GetDouble());
        Assert.Equal(12.5, json.GetProperty("accuracy").GetDouble());
        // Age 30 with no arrival delay stamps the fix about 30000 ms before the call, checked
        // within one second either way.
        Assert.InRange(json.GetProperty("at").GetInt64(), before - 31000, before - 29000);
    }

    [Fact]
    public void StaleFixTimesOut() {
        var (code, json) = Location("--read", "LOCATION_FIX", "1,2,3,121");
        Assert.Equal(0, code);
        Assert.Equal("timeout", json.GetProperty("status").GetString());
    }

    [Fact]
    public void FixArrivingDuringSecondWaitIsReported() {
        // Arrival is 15 seconds after start, so the first wait ends before the fix exists.
        var (code, json) = Location("--read", "LOCATION_FIX", "1,2,3,0,15");
        Assert.Equal(0, code);
        Assert.Equal("available", json.GetProperty("status").GetString());
    }

    [Fact]
    public void DeniedPermissionAndMissingDevice() {
        Assert.Equal("denied", Location("--request", "LOCATION_FIX", "1,2,3,0", "LOCATION_PERMISSION", "Denied").json.GetProperty("status").GetString());
        Assert.Equal("unavailable", Location("--request").json.GetProperty("status").GetString());
    }
}
