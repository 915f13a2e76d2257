using System.Diagnostics;
using Xunit;

namespace Updater.Tests;

// Each test lays out an application folder with a pending update and runs the built Updater.exe there under Mono.
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class UpdaterTests : IDisposable
{
    readonly string _app = Directory.CreateTempSubdirectory("updater-").FullName;

    public void Dispose() => Directory.Delete(_app, true);

    void Write(string name, string text)
    {
        string path = Path.Combine(_app, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    string Read(string name) => File.ReadAllText(Path.Combine(_app, name));

    bool Exists(string name) => File.Exists(Path.Combine(_app, name));

    // The old application, and its new build as a script that leaves a mark when it is restarted.
    void LayParent()
    {
        Write("app.sh", "#!/bin/sh\necho old\n");
        Write("TempUpdate/app.sh.parent", "#!/bin/sh\necho restarted > restarted.txt\n");
        File.SetUnixFileMode(Path.Combine(_app, "TempUpdate/app.sh.parent"), (UnixFileMode)0b111_101_101);
    }

    (int ExitCode, string[] Output) Run(params string[] list)
    {
        if (list.Length > 0)
            Write("TempUpdate/ExtractedFiles.txt", string.Join("\n", list) + "\n");
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Updater.exe"))
        {
            WorkingDirectory = _app,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        bool exited = process.WaitForExit(60_000);
        if (!exited)
            process.Kill();
        Assert.True(exited, "Updater.exe did not end within a minute");
        return (process.ExitCode, output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    string[] Log() => File.ReadAllLines(Path.Combine(_app, "UpdateLog.txt"));

    [Fact]
    public void NoUpdatePendingTouchesNothing()
    {
        LayParent();

        var (exitCode, output) = Run();

        Assert.Equal(0, exitCode);
        Assert.Empty(output);
        Assert.False(Exists("UpdateLog.txt"));
        Assert.Equal("#!/bin/sh\necho old\n", Read("app.sh"));
        Assert.True(Exists("TempUpdate/app.sh.parent"));
    }

    [Fact]
    public void InstallsEachFileByItsFlags()
    {
        LayParent();
        Write("TempUpdate/sub/lib.dll", "new lib");
        Write("app.cfg", "user settings");
        Write("TempUpdate/app.cfg", "default settings");
        Write("same.txt", "same");
        Write("TempUpdate/same.txt", "same");
        Write("data.txt", "old data");
        Write("data.txt.bak0", "older data");
        Write("TempUpdate/data.txt", "new data");
        Write("plain.txt", "old plain");
        Write("TempUpdate/plain.txt", "new plain");

        var (_, output) = Run("app.sh.parent:1:1:0", "sub/lib.dll:1:0:0", "app.cfg:0:0:1", "same.txt:1:0:1",
            "data.txt:1:0:1", "plain.txt:1:0:0");

        Assert.Equal("Starting intallation in 3 seconds..", output[0]);
        Assert.Equal("new lib", Read("sub/lib.dll"));
        Assert.Equal("user settings", Read("app.cfg"));
        Assert.Equal("new data", Read("data.txt"));
        Assert.Equal("older data", Read("data.txt.bak0"));
        Assert.Equal("old data", Read("data.txt.bak1"));
        Assert.False(Exists("same.txt.bak0"));
        Assert.Equal("new plain", Read("plain.txt"));
        Assert.False(Exists("plain.txt.bak0"));
        string[] log = Log();
        Assert.Contains("Creating missing folder", log);
        Assert.Contains("Perserving original file", log);
        Assert.Contains("Skipping identical files", log);
    }

    [Fact]
    public void PutsTheNewApplicationInPlaceAndRestartsIt()
    {
        LayParent();

        var (exitCode, _) = Run("app.sh.parent:0:1:1");

        Assert.Equal(0, exitCode);
        Assert.Equal("#!/bin/sh\necho restarted > restarted.txt\n", Read("app.sh"));
        Assert.False(Exists("app.sh.bak0"));
        Assert.False(Directory.Exists(Path.Combine(_app, "TempUpdate")));
        Assert.Equal("Completed installation", Log()[^1]);
        Assert.True(SpinWait.SpinUntil(() => Exists("restarted.txt"), 10_000));
    }

    [Fact]
    public void LogsEachStepToTheConsoleAndToANewLog()
    {
        LayParent();
        Write("UpdateLog.txt", "an old log\n");

        var (exitCode, output) = Run("app.sh.parent:1:1:0");

        Assert.Equal(0, exitCode);
        Assert.Equal(["Started installation", "Installing 'TempUpdate/app.sh.parent'", "Renaming parent file to original name",
            "Removing old file", "Writing new file", "Completed installation"], Log());
        Assert.Equal(Log(), output.Skip(1));
    }

    [Theory]
    [InlineData("../outside.txt:1:0:0", "File '../outside.txt' is outside the application folder.")]
    [InlineData("inside.txt:1:0:0", "Parent file not found.")]
    public void RefusesAndReports(string line, string reason)
    {
        Write("TempUpdate/inside.txt", "new");

        var (exitCode, output) = Run(line);

        Assert.Equal(0, exitCode);
        Assert.Contains("Unhandled exception!", Log());
        Assert.Contains("System.Exception: " + reason, Log());
        Assert.Equal("Press any key to close..", output[^1]);
    }
}
