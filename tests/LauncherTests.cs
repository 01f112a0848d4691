using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests
{
    const string Version = "1.8-d4dfc3704588";
    static readonly string Exe = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "PelberixLauncher.exe");

    // Starts the launcher with mono, as a user does, on its own data root.
    static Process Start(string data)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\"");
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(psi);
    }

    static int Run(string data)
    {
        using (Process launcher = Start(data))
        {
            Assert.True(launcher.WaitForExit(60000));
            return launcher.ExitCode;
        }
    }

    static string NewData()
    {
        // Under the test's own output, so a clean removes it.
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        return data;
    }

    // The bot runs on after the launcher exits, so its log is awaited until it has the given
    // number of lines.
    static string[] BotLog(string data, int lines)
    {
        string log = Path.Combine(data, "PelberixBot", "pelberix-bot.log");
        for (int i = 0; i < 200; i++)
        {
            if (File.Exists(log) && File.ReadAllLines(log).Length >= lines) break;
            Thread.Sleep(100);
        }
        return File.ReadAllLines(log);
    }

    [Fact]
    public void FirstRunUnpacksAndStartsTheBotFromTheVersionFolder()
    {
        string data = NewData();
        string current = Path.Combine(data, "PelberixBot", "app", Version);
        Assert.Equal(0, Run(data));
        foreach (string file in new[] { ".ok", "PelberixBot.exe", "app/pelberix-bot.jar",
            "runtime/bin/java.dll" })
            Assert.True(File.Exists(Path.Combine(current, file)), file);
        Assert.Equal(current + Path.DirectorySeparatorChar, BotLog(data, 1)[0]);
    }
}
