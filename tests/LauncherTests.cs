/*
 * These tests run the launcher as a separate mono process, each on a fresh data root, and check
 * what it leaves under that root's PelberixBot folder: the unpacked version folder, the bot's log
 * and any removed folders. Start, Run, NewData and BotLog are the helpers the tests share. BotLog
 * polls because the bot outlives the launcher. The last test calls the launcher's private static
 * Text method through reflection and restores the thread's UI culture afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The tests build the expected unpack folder from this value, so it must match the folder name
    /// the launcher uses.
    /// </summary>
    const string Version = "1.8-d4dfc3704588";
    static readonly string Exe = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "PelberixLauncher.exe");

    // Starts the launcher with mono, as a user does, on its own data root.
    static Process Start(string data)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\"");
        psi.UseShellExecute = false;
        // The tests expect everything under this folder's PelberixBot subfolder, so each test's
        // separate data root keeps runs apart.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(psi);
    }

    static int Run(string data)
    {
        using (Process launcher = Start(data))
        {
            // The 60-second cap turns a hang into a failed assertion, and ExitCode is read only
            // after the process has exited.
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
        // The log is polled up to 200 times at 100 ms, about 20 seconds. After that it is read
        // anyway, so a missing log throws and a short one fails the caller's length check.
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
        // BaseDirectory ends with a separator, so the stub's line is the version folder plus one
        // separator.
        Assert.Equal(current + Path.DirectorySeparatorChar, BotLog(data, 1)[0]);
    }

    [Fact]
    public void FinishedUnpackIsReusedAndDamagedOneUnpackedAgain()
    {
        string data = NewData();
        string current = Path.Combine(data, "PelberixBot", "app", Version);
        Assert.Equal(0, Run(data));
        BotLog(data, 1);
        // The mark file is not part of the package. Its survival after the second run shows the
        // unpack was reused, and its loss after the third shows the folder was unpacked again.
        string mark = Path.Combine(current, "mark");
        File.WriteAllText(mark, "");
        Assert.Equal(0, Run(data));
        Assert.Equal(2, BotLog(data, 2).Length);
        Assert.True(File.Exists(mark));
        File.Delete(Path.Combine(current, "app", "pelberix-bot.jar"));
        Assert.Equal(0, Run(data));
        Assert.Equal(3, BotLog(data, 3).Length);
        Assert.False(File.Exists(mark));
        Assert.True(File.Exists(Path.Combine(current, "app", "pelberix-bot.jar")));
    }

    [Fact]
    public void OtherVersionFoldersAreRemoved()
    {
        string data = NewData();
        string apps = Path.Combine(data, "PelberixBot", "app");
        Directory.CreateDirectory(Path.Combine(apps, "1.7-old"));
        // Even a ".tmp" folder of the current version is removed, so only the exact version folder
        // remains.
        Directory.CreateDirectory(Path.Combine(apps, Version + ".tmp"));
        Assert.Equal(0, Run(data));
        Assert.Equal(new[] { Path.Combine(apps, Version) }, Directory.GetDirectories(apps));
    }

    [Fact]
    public void FailureShowsTheBoxAndExitsOneWithoutStartingTheBot()
    {
        string data = NewData();
        Directory.CreateDirectory(Path.Combine(data, "PelberixBot"));
        // A plain file named app stands where the version folders must go, so unpacking cannot
        // succeed.
        File.WriteAllText(Path.Combine(data, "PelberixBot", "app"), "");
        using (Process launcher = Start(data))
        {
            // The box is modal; xdotool waits for its window and presses its OK button.
            using (Process press = Process.Start("xdotool",
                "search --sync --name \"^Pelberix Bot$\" key --window %1 Return"))
                Assert.True(press.WaitForExit(60000));
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(1, launcher.ExitCode);
        }
        Assert.False(File.Exists(Path.Combine(data, "PelberixBot", "pelberix-bot.log")));
    }

    [Fact]
    public void LanguageComesFromTheFileElseFromTheUiCulture()
    {
        // Text is given the data root and then one text per language, in index order from 0 to 3.
        MethodInfo text = Type.GetType("PelberixLauncher, PelberixLauncher")
            .GetMethod("Text", BindingFlags.NonPublic | BindingFlags.Static);
        string root = NewData();
        string config = Path.Combine(root, "configuration");
        Directory.CreateDirectory(config);
        CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
        try
        {
            // The file's value, if any, and the UI culture, then the text expected.
            string[,] cases =
            {
                { "0", "pl-PL", "pt" }, { "1", "pl-PL", "es" }, { "2", "pl-PL", "en" },
                { "3", "pt-BR", "pl" }, { "4", "pt-BR", "pt" }, { "x", "es-ES", "es" },
                { null, "pl-PL", "pl" }, { null, "fr-FR", "en" },
            };
            // The file's number picks a text by index. "4" is out of range and "x" is not a
            // number, so both fall back to the UI culture, as happens when no file exists. An
            // unmatched culture such as fr-FR gives "en".
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                string file = Path.Combine(config, ".language");
                if (cases[i, 0] == null) File.Delete(file);
                else File.WriteAllText(file, cases[i, 0]);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(cases[i, 1]);
                Assert.Equal(cases[i, 2], text.Invoke(null,
                    new object[] { root, "pt", "es", "en", "pl" }));
            }
        }
        finally { Thread.CurrentThread.CurrentUICulture = culture; }
    }
}
