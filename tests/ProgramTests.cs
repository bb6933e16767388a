using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// One class, so that xunit runs the tests one after another and the failure test's window search
// finds only its own message box.
public class ProgramTests : IDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Exe = Path.Combine(Root, "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "Program.exe");
    private static readonly string Stamp = File.ReadAllText(Path.Combine(Root, "src", "stamp")).Trim();

    // LocalApplicationData under mono, fresh for each test.
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private string Launcher => Path.Combine(data, "EltaZo", "launcher");
    private string Dir => Path.Combine(Launcher, Stamp);

    public void Dispose() => Directory.Delete(data, true);

    // Runs Program.exe under mono, calls during while it runs, and returns its exit code with the
    // lines that the javaw stand-in printed.
    private (int Code, string[] Lines) Run(string[] args, bool display = true, Action during = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe);
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["XDG_DATA_HOME"] = data;
        if (!display) start.Environment.Remove("DISPLAY");
        using Process program = Process.Start(start);
        try
        {
            during?.Invoke();
            Assert.True(program.WaitForExit(30000), "Program.exe did not exit");
        }
        finally
        {
            // A program left up with its message box would answer the next test's window search.
            if (!program.HasExited) program.Kill(true);
        }
        return (program.ExitCode, program.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void FirstStartUnpacksAndStartsJavawWithQuotedArguments()
    {
        string[] args = { "two words", "say \"hi\"", "C:\\dir\\" };
        var (code, lines) = Run(args);

        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(Dir, "ready")));
        Assert.True(File.Exists(Path.Combine(Dir, "runtime", "bin", "javaw.exe")));
        Assert.True(File.Exists(Path.Combine(Dir, "launcher.jar")));
        Assert.Equal(new[] { Dir }, Directory.GetDirectories(Launcher));
        Assert.Equal(new[] { Path.GetDirectoryName(Exe), "-Deltazo.exe=" + Exe, "-jar", Path.Combine(Dir, "launcher.jar") },
            lines[..4]);
        Assert.Equal(args, lines[4..]);
    }

    [Fact]
    public void LaterStartSkipsTheUnpack()
    {
        Assert.Equal(0, Run(new string[0]).Code);
        string mine = Path.Combine(Dir, "mine");
        File.WriteAllText(mine, "mine");

        // With no display the splash can't show, so the start only succeeds if it skips the unpack.
        var (code, lines) = Run(new[] { "again" }, display: false);

        Assert.Equal(0, code);
        Assert.True(File.Exists(mine));
        Assert.Equal(new[] { "-jar", Path.Combine(Dir, "launcher.jar"), "again" }, lines[2..]);
    }

    [Fact]
    public void StartRemovesOtherStampsAndLeftovers()
    {
        string other = Path.Combine(Launcher, "0.9.0");
        // No process has an id past Linux's largest pid, so this starter has exited.
        string leftover = Path.Combine(Launcher, Stamp + ".tmp-4194305");
        foreach (string folder in new[] { other, leftover })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "file"), "old");
        }

        Assert.Equal(0, Run(new string[0]).Code);

        Assert.False(Directory.Exists(other));
        Assert.False(Directory.Exists(leftover));
        Assert.True(File.Exists(Path.Combine(Dir, "ready")));
    }

    [Fact]
    public void FailureShowsMessageAndExitsWithOne()
    {
        // A plain file where the stamps' folders go makes the unpack fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Launcher));
        File.WriteAllText(Launcher, "");

        var (code, lines) = Run(new string[0], during: () =>
        {
            using Process xdotool = Process.Start("timeout",
                new[] { "30", "xdotool", "search", "--sync", "--name", "^EltaZo$", "windowfocus", "--sync", "key", "Return" });
            xdotool.WaitForExit();
            Assert.Equal(0, xdotool.ExitCode);
        });

        Assert.Equal(1, code);
        Assert.Empty(lines);
    }
}
