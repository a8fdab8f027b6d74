/*
 * Drives the installer form through one Driver per test, clicking buttons by their text and
 * passing answers for the dialogs that follow. It then checks the game folder, the single backup
 * folder, the status line, the progress value and the recorded messages. Each Driver sits in a
 * using block so it is disposed when the test ends. Expected plugin and preloader contents come
 * from the stub payload folder, so an update is proven by comparing the text on disk.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PeakVRHavocInstaller.Tests
{
    public class ModTests
    {
        const string Plugin = "BepInEx/plugins/PeakVR-Havoc/com.pelderel.PeakVR.dll", Preloader = "BepInEx/patchers/LCVR.Preload.dll";
        static string Payload(string file) => File.ReadAllText(Path.Combine(Driver.Stubs, "payload", file));

        [Fact]
        public void Update_extracts_the_payload_and_backs_up_the_old_plugin()
        {
            using (Driver d = new Driver())
            {
                // The old plugin text is read before the click, since the update overwrites it and
                // the backup must match it.
                string game = d.Game(), old = File.ReadAllText(Path.Combine(game, Plugin));
                d.Click("Update existing mod");
                Assert.Equal(Payload(Plugin), File.ReadAllText(Path.Combine(game, Plugin)));
                Assert.Equal(Payload(Preloader), File.ReadAllText(Path.Combine(game, Preloader)));
                // Assert.Single fails unless exactly one backup folder exists, and returns its
                // path.
                string backup = Assert.Single(Directory.GetDirectories(d.Backups));
                Assert.Equal(old, File.ReadAllText(Path.Combine(backup, Plugin)));
                Assert.StartsWith("Installation complete / ", d.Status); Assert.Equal(100, d.Progress);
            }
        }

        [Fact]
        public void Update_writes_nothing_without_a_prerequisite_or_the_game_exe()
        {
            using (Driver d = new Driver())
            {
                string game = d.Game(); File.Delete(Path.Combine(game, "BepInEx/core/BepInEx.dll"));
                // Equal snapshots taken before and after the click stand for no change anywhere
                // under the scratch folder.
                string before = Driver.Snapshot(d.Scratch);
                d.Click("Update existing mod");
                Assert.Equal("Installation failed / This update requires an existing PEAKVR Havoc installation and its dependencies. Missing: BepInEx\\core\\BepInEx.dll", d.Status);
                Assert.Equal(0, d.Progress); Assert.Equal(before, Driver.Snapshot(d.Scratch));

                // The snapshot is retaken because the first click sets the new baseline, and with
                // the exe gone the form refuses with the exe message rather than the prerequisite
                // one.
                File.Delete(Path.Combine(game, "PEAK.exe")); before = Driver.Snapshot(d.Scratch);
                d.Click("Update existing mod");
                // Messages collect across both clicks in this test, so the exe message is the
                // second one.
                Assert.Equal("That folder does not contain PEAK.exe.", d.Messages[1]); Assert.Equal(before, Driver.Snapshot(d.Scratch));
            }
        }

        [Fact]
        public void Uninstall_keeping_settings_moves_the_plugin_and_the_matching_preloader_into_the_backup()
        {
            using (Driver d = new Driver())
            {
                string game = d.Game(), plugin = File.ReadAllText(Path.Combine(game, Plugin));
                // The first Yes confirms the uninstall and the second keeps the settings, as the
                // No in the next test shows.
                d.Click("Uninstall mod", DialogResult.Yes, DialogResult.Yes);
                string backup = Assert.Single(Directory.GetDirectories(d.Backups));
                Assert.False(File.Exists(Path.Combine(game, Plugin))); Assert.Equal(plugin, File.ReadAllText(Path.Combine(backup, Plugin)));
                // The preloader still has its installed content, so it counts as this mod's and
                // moves to the backup.
                Assert.False(File.Exists(Path.Combine(game, Preloader))); Assert.True(File.Exists(Path.Combine(backup, Preloader)));
                Assert.True(File.Exists(Path.Combine(game, Driver.Settings))); Assert.True(File.Exists(Path.Combine(game, "BepInEx/plugins/PeakVR-Havoc/peakvr")));
                Assert.Equal("PEAK VR Mod removed / Plugin removed; shared assets, other mods and game saves retained.", d.Status);
                Assert.Equal("Mod files removed. Shared dependencies were retained. Backup: " + backup, d.Messages[2]);
            }
        }

        [Fact]
        public void Uninstall_without_keeping_settings_backs_them_up_and_leaves_a_foreign_preloader()
        {
            using (Driver d = new Driver())
            {
                // Different content marks the preloader as another build's, which uninstall must
                // leave in place.
                string game = d.Game(); File.WriteAllText(Path.Combine(game, Preloader), "another build");
                d.Click("Uninstall mod", DialogResult.Yes, DialogResult.No);
                string backup = Assert.Single(Directory.GetDirectories(d.Backups));
                Assert.False(File.Exists(Path.Combine(game, Driver.Settings))); Assert.True(File.Exists(Path.Combine(backup, Driver.Settings)));
                Assert.Equal("another build", File.ReadAllText(Path.Combine(game, Preloader))); Assert.False(File.Exists(Path.Combine(backup, Preloader)));
            }
        }
    }
}
