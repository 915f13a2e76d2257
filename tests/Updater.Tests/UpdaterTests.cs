/*
 * Runs the built Updater.exe under Mono inside a fresh temporary application folder and checks the
 * files, log and console output it leaves behind. xUnit builds a new instance for each test, so
 * each test gets its own folder, which Dispose deletes. A pending update is a TempUpdate subfolder
 * holding new files plus an ExtractedFiles.txt list that Run writes from its arguments.
 */
using System.Diagnostics;
using Xunit;

namespace Updater.Tests;

// Each test lays out an application folder with a pending update and runs the built Updater.exe there under Mono.
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class UpdaterTests : IDisposable
{
    readonly string _app = Directory.CreateTempSubdirectory("updater-").FullName;

    public void Dispose() => Directory.Delete(_app, true);

    string PathOf(string name) => Path.Combine(_app, name);

    string Read(string name) => File.ReadAllText(PathOf(name));

    string[] Log() => File.ReadAllLines(PathOf("UpdateLog.txt"));

    void Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))!);
        File.WriteAllText(PathOf(name), text);
    }

    // The old application, and its new build: a script that leaves a mark when it is restarted.
    void LayParent()
    {
        Write("app.sh", "old");
        Write("TempUpdate/app.sh.parent", "#!/bin/sh\ntouch restarted\n");
        // The bits are rwxr-xr-x, so the new script can be executed when the updater restarts it.
        File.SetUnixFileMode(PathOf("TempUpdate/app.sh.parent"), (UnixFileMode)0b111_101_101);
    }

    (int ExitCode, string[] Output) Run(params string[] list)
    {
        // With no arguments no list is written, which is how NoUpdatePendingTouchesNothing
        // represents "no update pending".
        if (list.Length > 0)
            Write("TempUpdate/ExtractedFiles.txt", string.Join("\n", list));
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Updater.exe"))
        {
            WorkingDirectory = _app,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Closing input at once leaves the updater no open pipe to wait on for a keypress.
        process.StandardInput.Close();
        // Output is drained asynchronously before waiting, so a full pipe buffer cannot stall the
        // child while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        bool exited = process.WaitForExit(60_000);
        // The process is killed before the assert fails, so a hung updater does not outlive the
        // test.
        if (!exited)
            process.Kill();
        Assert.True(exited, "Updater.exe did not end within a minute");
        // RemoveEmptyEntries drops the empty piece after the final newline.
        return (process.ExitCode, output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void NoUpdatePendingTouchesNothing()
    {
        LayParent();

        var (exitCode, output) = Run();

        Assert.Equal((0, []), (exitCode, output));
        Assert.False(File.Exists(PathOf("UpdateLog.txt")));
        Assert.True(File.Exists(PathOf("TempUpdate/app.sh.parent")));
    }

    [Fact]
    public void InstallsEachFileByItsFlags()
    {
        LayParent();
        foreach (string name in new[] { "kept", "same", "backed", "replaced" })
        {
            Write(name, name == "same" ? "new" : "old");
            Write("TempUpdate/" + name, "new");
        }
        Write("backed.bak0", "older");
        Write("TempUpdate/sub/added", "new");

        // Expected outcomes: kept stays "old", same is skipped without a backup, backed gets a
        // backup at bak1 because bak0 is taken, and replaced is overwritten without a backup.
        var (_, output) = Run("app.sh.parent:1:1:0", "sub/added:1:0:0", "kept:0:0:1", "same:1:0:1", "backed:1:0:1", "replaced:1:0:0");

        Assert.Equal("Starting intallation in 3 seconds..", output[0]);
        Assert.Equal(["new", "old", "new", "older", "old", "new"],
            new[] { "sub/added", "kept", "backed", "backed.bak0", "backed.bak1", "replaced" }.Select(Read));
        Assert.False(File.Exists(PathOf("same.bak0")) || File.Exists(PathOf("replaced.bak0")));
        Assert.Superset(new HashSet<string> { "Creating missing folder", "Perserving original file", "Skipping identical files" }, Log().ToHashSet());
    }

    [Fact]
    public void PutsTheNewApplicationInPlaceAndRestartsIt()
    {
        LayParent();

        Run("app.sh.parent:0:1:1");

        Assert.Equal("#!/bin/sh\ntouch restarted\n", Read("app.sh"));
        // Here the application file gets no backup, and TempUpdate is removed after installation.
        Assert.False(File.Exists(PathOf("app.sh.bak0")) || Directory.Exists(PathOf("TempUpdate")));
        Assert.Equal("Completed installation", Log()[^1]);
        // The restart runs separately from the updater, so the test polls up to ten seconds for
        // its marker file.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(PathOf("restarted")), 10_000));
    }

    [Fact]
    public void LogsEachStepToTheConsoleAndToANewLog()
    {
        LayParent();
        // A log from an earlier run must be replaced, not appended to, for Log()[0] to hold.
        Write("UpdateLog.txt", "an old log");

        var (exitCode, output) = Run("app.sh.parent:1:1:0");

        Assert.Equal(0, exitCode);
        Assert.Equal("Started installation", Log()[0]);
        // The console shows one extra first line, the countdown, then exactly the log's lines.
        Assert.Equal(Log(), output.Skip(1));
    }

    [Theory]
    [InlineData("../outside:1:0:0", "File '../outside' is outside the application folder.")]
    [InlineData("inside:1:0:0", "Parent file not found.")]
    public void RefusesAndReports(string line, string reason)
    {
        // No LayParent here, so there is no parent file; the path check must fail before the
        // parent check, and the exit code stays 0 even on failure.
        Write("TempUpdate/inside", "new");

        var (exitCode, output) = Run(line);

        Assert.Equal(0, exitCode);
        Assert.Equal(["Unhandled exception!", "System.Exception: " + reason], Log().SkipWhile(l => l != "Unhandled exception!").Take(2));
        Assert.Equal("Press any key to close..", output[^1]);
    }
}
