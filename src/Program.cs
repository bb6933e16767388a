/*
 * Starts a Java launcher from a runtime and jar embedded in this executable. The first run for a
 * given stamp (read from an embedded resource) unpacks both into a per-stamp folder under local
 * application data, while a splash window runs on the UI thread and a worker thread does the
 * extraction. Later runs see the ready marker and skip unpacking. The executable then starts javaw
 * with its own path passed as a system property, forwards its arguments, and deletes the folders
 * of other stamps.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The stamp names the unpack folder, so a new stamp makes the next run unpack into a
            // fresh folder.
            string stamp = ReadText("stamp").Trim();
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaZo", "launcher");
            string dir = Path.Combine(root, stamp);
            // The marker is written inside the temporary folder before it is renamed into place,
            // so its presence means the folder is complete.
            if (!File.Exists(Path.Combine(dir, "ready")))
            {
                Unpack(root, dir);
            }

            string self = Assembly.GetExecutingAssembly().Location;
            StringBuilder line = new StringBuilder();
            // Every piece goes through Quote, so paths with spaces or quotes arrive at the JVM as
            // single arguments.
            line.Append(Quote("-Deltazo.exe=" + self));
            line.Append(" -jar ").Append(Quote(Path.Combine(dir, "launcher.jar")));
            foreach (string a in args)
            {
                line.Append(' ').Append(Quote(a));
            }
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(dir, "runtime", "bin", "javaw.exe"), line.ToString());
            start.UseShellExecute = false;
            // Relative paths in the forwarded arguments resolve against the executable's folder,
            // not the unpack folder.
            start.WorkingDirectory = Path.GetDirectoryName(self);
            Process.Start(start);
            // Cleanup runs only after javaw has been started, so a cleanup failure cannot stop the
            // launch.
            CleanOld(root, stamp);
            return 0;
        }
        catch (Exception error)
        {
            // Any failure, including a missing resource or a failed unpack, ends here with a
            // message box and exit code 1.
            MessageBox.Show("Не удалось запустить лаунчер EltaZo.\n\n" + error.Message, "EltaZo",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Unpack(string root, string dir)
    {
        Directory.CreateDirectory(root);
        // The process id keeps concurrent starters from sharing a temporary folder, and CleanOld
        // reads it back to spare folders of running starters.
        string tmp = dir + ".tmp-" + Process.GetCurrentProcess().Id;
        Exception error = null;
        Application.EnableVisualStyles();
        Form splash = Splash();

        Thread worker = new Thread(delegate()
        {
            try
            {
                // A folder with this name can only be left over from an earlier process that had
                // the same id.
                if (Directory.Exists(tmp))
                {
                    Directory.Delete(tmp, true);
                }
                Directory.CreateDirectory(tmp);
                using (Stream part = Open("runtime.zip"))
                using (ZipArchive archive = new ZipArchive(part, ZipArchiveMode.Read))
                {
                    archive.ExtractToDirectory(Path.Combine(tmp, "runtime"));
                }
                using (Stream part = Open("launcher.jar"))
                using (FileStream file = File.Create(Path.Combine(tmp, "launcher.jar")))
                {
                    part.CopyTo(file);
                }
                File.WriteAllText(Path.Combine(tmp, "ready"), "ok");
                try
                {
                    // The rename makes the complete folder appear at once; a reader never sees a
                    // half-extracted folder under the final name.
                    Directory.Move(tmp, dir);
                }
                catch (IOException)
                {
                    // If another starter moved its own copy into place first, the move fails; that
                    // copy is used and this one is dropped.
                    if (!File.Exists(Path.Combine(dir, "ready")))
                    {
                        throw;
                    }
                    Directory.Delete(tmp, true);
                }
            }
            catch (Exception failure)
            {
                error = failure;
            }
            finally
            {
                // Closing must go through the UI thread, and it ends Application.Run in Unpack.
                // This runs in finally so the splash closes on failure too. A splash that the user
                // closed already has no window handle left, and then there is nothing to close.
                try { splash.BeginInvoke((MethodInvoker) splash.Close); }
                catch (InvalidOperationException) { }
            }
        });
        // The worker starts only once the splash is shown, so BeginInvoke has a window handle to
        // post to unless the user has closed the splash.
        splash.Shown += delegate(object sender, EventArgs e)
        {
            worker.Start();
        };
        // Run returns once the splash closes, whether the worker closed it or the user did.
        Application.Run(splash);
        // Join is needed because a user who closes the splash early would otherwise let the launch
        // go ahead while extraction is still running.
        worker.Join();
        if (error != null)
        {
            // The temporary folder is removed on failure so a partial extraction is not left
            // behind.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
            catch (Exception) { }
            throw error;
        }
    }

    private static Form Splash()
    {
        Form form = new Form();
        form.Text = "EltaZo";
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ClientSize = new Size(380, 96);
        form.BackColor = Color.FromArgb(23, 22, 26);
        form.ShowInTaskbar = true;
        try
        {
            form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        }
        catch (Exception) { }
        // On the 380 by 96 client area this draws a 2-pixel dark frame and a 4-pixel accent bar
        // just inside the top edge, spanning x from 2 to 378.
        form.Paint += delegate(object o, PaintEventArgs e)
        {
            Rectangle r = form.ClientRectangle;
            using (Brush line = new SolidBrush(Color.FromArgb(9, 9, 11)))
            using (Brush accent = new SolidBrush(Color.FromArgb(60, 133, 39)))
            {
                e.Graphics.FillRectangle(line, 0, 0, r.Width, 2);
                e.Graphics.FillRectangle(line, 0, r.Height - 2, r.Width, 2);
                e.Graphics.FillRectangle(line, 0, 0, 2, r.Height);
                e.Graphics.FillRectangle(line, r.Width - 2, 0, 2, r.Height);
                e.Graphics.FillRectangle(accent, 2, 2, r.Width - 4, 4);
            }
        };
        Label title = new Label();
        title.Text = "EltaZo";
        title.ForeColor = Color.FromArgb(242, 238, 227);
        title.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        title.AutoSize = true;
        title.Location = new Point(22, 22);
        Label hint = new Label();
        hint.Text = "Подготовка к первому запуску…";
        hint.ForeColor = Color.FromArgb(168, 163, 151);
        hint.Font = new Font("Segoe UI", 9.5F);
        hint.AutoSize = true;
        hint.Location = new Point(23, 54);
        form.Controls.Add(title);
        form.Controls.Add(hint);
        return form;
    }

    private static void CleanOld(string root, string stamp)
    {
        try
        {
            // Every sibling folder is removed, including leftover .tmp folders of starters that have
            // exited. A .tmp folder whose starter is still running is being unpacked, so it stays. A
            // missing root or an access failure is ignored.
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                int at = name.LastIndexOf(".tmp-");
                int id;
                // The && operators bind tighter than ||. For example, a folder named
                // "abc.tmp-1234" is kept only while process 1234 is running.
                if (name == stamp || at >= 0 && int.TryParse(name.Substring(at + 5), out id) && Running(id))
                {
                    continue;
                }
                try { Directory.Delete(dir, true); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    private static bool Running(int id)
    {
        // GetProcessById throws ArgumentException when no process has that id.
        try { Process.GetProcessById(id).Dispose(); return true; }
        catch (ArgumentException) { return false; }
    }

    private static Stream Open(string name)
    {
        Stream part = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (part == null)
        {
            // A missing resource becomes an IOException, and Main shows its message to the user.
            throw new IOException("В сборке нет части «" + name + "».");
        }
        return part;
    }

    private static string ReadText(string name)
    {
        using (Stream part = Open(name))
        using (StreamReader reader = new StreamReader(part, Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Escapes for the Windows command-line parser. Backslashes are doubled only before a quote or
    /// before the closing quote. For example, a\"b becomes "a\\\"b", and C:\dir\ becomes
    /// "C:\dir\\".
    /// </summary>
    private static string Quote(string a)
    {
        StringBuilder b = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in a)
        {
            // Backslashes are counted rather than appended at once, because their escaping depends
            // on the character that follows them.
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { b.Append('\\', slashes * 2 + 1); b.Append('"'); }
            else { b.Append('\\', slashes); b.Append(c); }
            slashes = 0;
        }
        b.Append('\\', slashes * 2);
        return b.Append('"').ToString();
    }
}
