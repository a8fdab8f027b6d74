using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// One window and one set of environment variables at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PeakVRHavocInstaller.Tests
{
    /// <summary>
    /// Runs the installer's window as the program builds it, in a scratch folder that also takes the
    /// backups (LocalApplicationData is $XDG_DATA_HOME under Mono). Message boxes and the folder dialog
    /// are answered from a timer while they are open, as a user would answer them.
    /// </summary>
    sealed class Driver : IDisposable
    {
        const string SteamKey = "Software\\Valve\\Steam";
        public const string Settings = "BepInEx/config/com.pelderel.PeakVR.cfg";
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public readonly string Scratch = Path.Combine(Path.GetTempPath(), "peakvr-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Messages = new List<string>();
        public string Chosen;
        public InstallerForm Form;

        public Driver(bool open = true) { Directory.CreateDirectory(Scratch); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Scratch, "data")); if (open) Open(); }
        public void Open() { Form = new InstallerForm(); Form.Show(); }
        public string Backups => Path.Combine(Scratch, "data", "BelviTo", "PEAKVR", "Removed");
        public string PathText { get => Field<TextBox>("gamePath").Text; set => Field<TextBox>("gamePath").Text = value; }
        public string Status => Field<Label>("statusTitle").Text + " / " + Field<Label>("statusDetail").Text;
        public int Progress => Field<ModernProgress>("progress").Value;
        T Field<T>(string name) => (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        public static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Copies stubs/game into the scratch folder and, with a form open, gives it to the path field.</summary>
        public string Game(string name = "game")
        {
            string source = Path.Combine(Stubs, "game"), target = Path.Combine(Scratch, name);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            { string copy = Path.Combine(target, file.Substring(source.Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(file, copy); }
            if (Form != null) PathText = target;
            return target;
        }

        /// <summary>Clicks a button; each dialog it opens takes the next answer, or Cancel once none is left.</summary>
        public void Click(string button, params DialogResult[] answers)
        {
            Queue<DialogResult> queue = new Queue<DialogResult>(answers); HashSet<Form> answered = new HashSet<Form>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (f == Form || !f.Visible || !answered.Add(f)) continue;
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance), owner = f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                        Messages.Add(text != null ? (string)text.GetValue(f) : f.Text);
                        if (owner?.GetValue(f) is FolderBrowserDialog dialog) dialog.SelectedPath = Chosen;
                        f.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.Cancel;
                    }
                };
                timer.Start(); All(Form).OfType<ModernButton>().Single(b => b.Text == button).PerformClick();
            }
        }

        /// <summary>Every file under a folder with its content, to show that nothing was written.</summary>
        public static string Snapshot(string dir) => Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + ":" + File.ReadAllText(f))) : "";

        /// <summary>Waits for a file that a started process writes.</summary>
        public static string WaitFor(string file)
        {
            for (Stopwatch w = Stopwatch.StartNew(); w.ElapsedMilliseconds < 10000 && !File.Exists(file); ) Thread.Sleep(100);
            Thread.Sleep(200); return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>Sets Steam's per-user path in Mono's registry for one run, then puts back what was there.</summary>
        public static void WithSteamPath(string path, Action run)
        {
            // The topmost key that this run creates is deleted again afterwards.
            string created = !Exists("Software\\Valve") ? "Software\\Valve" : !Exists(SteamKey) ? SteamKey : null;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SteamKey))
            {
                object old = k.GetValue("SteamPath"); SetSteamPath(k, path);
                try { run(); } finally { if (created == null) SetSteamPath(k, old); else Registry.CurrentUser.DeleteSubKeyTree(created); }
            }
        }
        static bool Exists(string key) { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k != null; }
        static void SetSteamPath(RegistryKey k, object value) { if (value == null) k.DeleteValue("SteamPath", false); else k.SetValue("SteamPath", value); }

        public void Dispose() { Form?.Dispose(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); Directory.Delete(Scratch, true); }
    }
}
