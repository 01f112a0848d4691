/*
 * Extracts a zip payload embedded in the executable into a per-build folder under the user's local
 * application data, then starts the extracted PelberixBot.exe and exits without waiting for it.
 * Main holds a session-wide named mutex while it checks the folder with Ready, extracts it with
 * Extract if needed, and removes other build folders with Cleanup. Extract shows a marquee splash
 * from Splash on the UI thread while a worker thread unpacks the files. All user-facing text is
 * chosen through Text, which uses a saved language number or falls back to the UI culture. Any
 * failure ends in a localized error box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class PelberixLauncher
{
    [STAThread]
    static int Main()
    {
        // This root is also the new process's working directory and the place where Language looks
        // for its configuration folder.
        string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelberixBot");
        string appsDir = Path.Combine(local, "app");
        // Each build gets its own folder named after Build.Id, so a new build never reuses files
        // from an older one.
        string current = Path.Combine(appsDir, Build.Id);
        try
        {
            Directory.CreateDirectory(appsDir);
            // The named mutex in the Local namespace keeps two launchers in the same session from
            // extracting or deleting folders at the same time.
            using (Mutex mtx = new Mutex(false, "Local\\PelberixBotLauncher"))
            {
                // An abandoned mutex means the previous holder exited while holding it, but this
                // thread still gets ownership, so it carries on.
                try { mtx.WaitOne(); }
                catch (AbandonedMutexException) { }
                try
                {
                    if (!Ready(current))
                    {
                        Extract(current);
                    }
                    // Cleanup runs after extraction while the mutex is still held, so it never
                    // removes a folder that another launcher is filling.
                    Cleanup(appsDir, current);
                }
                finally { mtx.ReleaseMutex(); }
            }
            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(current, "PelberixBot.exe"));
            psi.WorkingDirectory = local;
            psi.UseShellExecute = false;
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Text(local,
                "Não foi possível abrir o Pelberix Bot.",
                "No se pudo abrir Pelberix Bot.",
                "Could not start Pelberix Bot.",
                "Nie udało się uruchomić Pelberix Bot.") + "\n\n" + ex.Message,
                "Pelberix Bot", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static bool Ready(string dir)
    {
        // The .ok marker is written only after every entry has been extracted, so a folder with a
        // missing marker counts as incomplete and is rebuilt.
        return File.Exists(Path.Combine(dir, ".ok"))
            && File.Exists(Path.Combine(dir, "PelberixBot.exe"))
            && File.Exists(Path.Combine(dir, "app", "pelberix-bot.jar"))
            && File.Exists(Path.Combine(dir, "runtime", "bin", "java.dll"));
    }

    static void Extract(string dir)
    {
        // The files are unpacked into a sibling .tmp folder and then renamed, so an interrupted
        // run never leaves a folder that Ready would accept.
        string tmp = dir + ".tmp";
        Exception error = null;
        // The grandparent of app/<Build.Id> is the PelberixBot root, which holds the language
        // setting.
        Form splash = Splash(Path.GetDirectoryName(Path.GetDirectoryName(dir)));
        Thread worker = new Thread(delegate()
        {
            try
            {
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(tmp);
                // The trailing separator stops a sibling path such as "x.tmp2" from passing the
                // prefix check.
                string root = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("payload.zip"))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry item in zip.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(tmp, item.FullName));
                        // Entries whose resolved path falls outside the temporary folder are
                        // skipped.
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Zip directory entries end in a slash and have no data to extract.
                        if (item.FullName.EndsWith("/") || item.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(target);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            item.ExtractToFile(target, true);
                        }
                    }
                }
                File.WriteAllText(Path.Combine(tmp, ".ok"), Build.Id);
                Directory.Move(tmp, dir);
            }
            catch (Exception ex) { error = ex; }
            // The close is marshalled to the UI thread on success and on failure, which ends
            // Application.Run.
            splash.BeginInvoke((MethodInvoker)splash.Close);
        });
        worker.IsBackground = true;
        // Starting the worker only once the form is shown means the form's handle already exists
        // when BeginInvoke is called.
        splash.Shown += delegate { worker.Start(); };
        Application.EnableVisualStyles();
        Application.Run(splash);
        // Join makes sure the worker has finished and any exception it caught is visible before it
        // is rethrown.
        worker.Join();
        if (error != null) throw error;
    }

    static int Language(string root)
    {
        try
        {
            int value;
            // Only 0 to 3 are accepted; for example "3" selects Polish, while "7", a missing file
            // or unreadable text falls through to the culture check.
            if (int.TryParse(File.ReadAllText(Path.Combine(
                    Path.Combine(root, "configuration"), ".language")).Trim(), out value)
                && value >= 0 && value <= 3) return value;
        }
        catch (Exception) { }
        string code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (code == "pt") return 0;
        if (code == "es") return 1;
        if (code == "pl") return 3;
        // English and every unlisted culture map to 2.
        return 2;
    }

    static string Text(string root, string pt, string es, string en, string pl)
    {
        switch (Language(root))
        {
            case 0: return pt;
            case 1: return es;
            case 3: return pl;
            default: return en;
        }
    }

    static Form Splash(string root)
    {
        Form form = new Form();
        form.Text = "Pelberix Bot";
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ControlBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ClientSize = new Size(360, 96);
        form.BackColor = Color.FromArgb(119, 92, 68);
        // If the icon cannot be read, the form keeps its default icon.
        try { form.Icon = Icon.ExtractAssociatedIcon(
            Assembly.GetExecutingAssembly().Location); }
        catch (Exception) { }
        Label text = new Label();
        text.Text = Text(root,
            "Preparando o Pelberix Bot (só na primeira vez)...",
            "Preparando Pelberix Bot (solo la primera vez)...",
            "Preparing Pelberix Bot (first run only)...",
            "Przygotowywanie Pelberix Bot (tylko przy pierwszym uruchomieniu)...");
        text.ForeColor = Color.White;
        text.AutoSize = false;
        text.TextAlign = ContentAlignment.MiddleCenter;
        text.SetBounds(12, 14, 336, 28);
        form.Controls.Add(text);
        ProgressBar bar = new ProgressBar();
        bar.Style = ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 30;
        bar.SetBounds(24, 52, 312, 20);
        form.Controls.Add(bar);
        return form;
    }

    static void Cleanup(string appsDir, string current)
    {
        try
        {
            foreach (string dir in Directory.GetDirectories(appsDir))
            {
                // Full paths are compared so that differences in form or case still match the
                // current folder.
                if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(current),
                    StringComparison.OrdinalIgnoreCase)) continue;
                // A folder that cannot be deleted, for example because an older build is still
                // running, is left in place.
                try { Directory.Delete(dir, true); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }
}
/// <summary>
/// Changing this value makes the launcher extract into a new folder and delete the old one.
/// </summary>
static class Build { public const string Id = "1.8-d4dfc3704588"; }
