using System.Diagnostics;
using AlleLix;

namespace Dralevel.Tests;

/// DralevelLink run as Windows runs it: a process with the link as its argument.
public class LinkTests
{
    static string CopyOfLink()
    {
        // A fresh folder per test, so a Dralevel.exe written by one test never sits beside another
        // test's copy.
        var dir = Directory.CreateTempSubdirectory("link").FullName;
        foreach (var name in new[] { "DralevelLink.dll", "DralevelLink.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
        return dir;
    }

    static int Run(string dir, string? path, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(dir, "DralevelLink.dll") } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // With null the child inherits this process's PATH; otherwise PATH is replaced outright.
        if (path != null) psi.Environment["PATH"] = path;
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void RejectsABadLink()
    {
        var dir = CopyOfLink();
        Assert.Equal(1, Run(dir, null));
        // "dralevel:" plus 1992 characters makes a 2001-character link, which must be refused.
        Assert.Equal(1, Run(dir, null, "dralevel:" + new string('a', 1992)));
        Assert.Equal(1, Run(dir, null, "https://dralevel.com/"));
    }

    [Fact]
    public void StartsTheAppWithTheLinkAsOneArgument()
    {
        var dir = CopyOfLink();
        var app = Path.Combine(dir, "Dralevel.exe");
        // The script writes the argument count, then each argument on its own line, to a .tmp file
        // and renames it, so the test never reads a half-written file.
        File.WriteAllText(app, "#!/bin/sh\nprintf '%s\\n' \"$#\" \"$@\" > \"$(dirname \"$0\")/args.tmp\"\nmv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The scheme is matched without case; the quotes come through as %22 while the space
        // survives inside one argument.
        Assert.Equal(0, Run(dir, null, "DRALEVEL:open?q=\"a b\""));
        var args = Path.Combine(dir, "args.txt");
        // The app may still be running after the link exits, so wait up to 100 × 100 ms.
        for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
        Assert.Equal("1\nDRALEVEL:open?q=%22a b%22\n", File.ReadAllText(args));
    }

    [Fact]
    public void AnAppThatCannotStartExitsWith2()
    {
        // With no Dralevel.exe .NET falls back to xdg-open, which this PATH does not hold.
        Assert.Equal(2, Run(CopyOfLink(), Directory.CreateTempSubdirectory("nopath").FullName, "dralevel:x"));
    }

    [Fact]
    public void TheAppTakesOnlyItsOwnFinishedLinks()
    {
        var inbox = Directory.CreateTempSubdirectory("links").FullName;
        // Names are session-process-id; only finished .txt files of session 1 and process 42 are
        // taken and deleted. The older write time puts "first" ahead.
        File.WriteAllText(Path.Combine(inbox, "1-42-a.txt"), "dralevel:first");
        File.SetLastWriteTimeUtc(Path.Combine(inbox, "1-42-a.txt"), DateTime.UtcNow.AddMinutes(-1));
        File.WriteAllText(Path.Combine(inbox, "1-42-b.txt"), "dralevel:second");
        File.WriteAllText(Path.Combine(inbox, "1-42-c.tmp"), "dralevel:unfinished");
        File.WriteAllText(Path.Combine(inbox, "1-43-d.txt"), "dralevel:another process");
        File.WriteAllText(Path.Combine(inbox, "2-42-e.txt"), "dralevel:another session");
        Assert.Equal(["dralevel:first", "dralevel:second"], App.TakeLinks(inbox, 1, 42));
        Assert.Equal(["1-42-c.tmp", "1-43-d.txt", "2-42-e.txt"],
            Directory.GetFiles(inbox).Select(Path.GetFileName).Order());
    }
}
