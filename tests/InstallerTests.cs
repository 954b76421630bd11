/*
 * Runs the installer executable under mono as a child process and checks its exit codes, installed
 * files and error output. Each test gets a new temporary folder, created at construction and
 * deleted in Dispose, and passes a target path to Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("leohook-").FullName;

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private int Run(string target, out string errors)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono")
        {
            WorkingDirectory = folder,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LeoHookSetup.exe"));
        start.ArgumentList.Add("--quiet");
        start.ArgumentList.Add("--target=" + target);
        using (Process process = Process.Start(start))
        {
            // Stderr is read to the end before WaitForExit, so the child cannot block on a full
            // pipe while the test waits for it to exit.
            errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void InstallsIntoChosenFolder()
    {
        string target = Path.Combine(folder, "LeoHook");
        string errors;

        Assert.Equal(0, Run(target, out errors));
        Assert.True(File.Exists(Path.Combine(target, "versions", "0.3.0-preview.18", "LeoHook.exe")));
        Assert.Equal("0.3.0-preview.18", File.ReadAllText(Path.Combine(target, "installed-version.txt")));
    }

    [Fact]
    public void RepeatedInstallChecksEachFile()
    {
        string target = Path.Combine(folder, "LeoHook");
        string errors;
        Run(target, out errors);

        Assert.Equal(0, Run(target, out errors));
        // A second install into the same target exits 0 and leaves no folders matching .install-*
        // under versions.
        Assert.Empty(Directory.GetDirectories(Path.Combine(target, "versions"), ".install-*"));

        // Overwriting the installed exe makes the existing version differ, so the next run exits 1
        // and reports the message both on stderr and in install-error.log.
        File.WriteAllText(Path.Combine(target, "versions", "0.3.0-preview.18", "LeoHook.exe"), "changed");
        Assert.Equal(1, Run(target, out errors));
        string message = "This version has different files. Choose a new installation folder.";
        Assert.Contains(message, errors);
        Assert.Contains(message, File.ReadAllText(Path.Combine(target, "install-error.log")));
    }

    [Fact]
    public void RefusesRelativeTarget()
    {
        string errors;

        // A bare folder name is relative, and the installer rejects it with exit code 1.
        Assert.Equal(1, Run("LeoHook", out errors));
        Assert.Contains("Installation path must be absolute.", errors);
    }
}
