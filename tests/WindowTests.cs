/*
 * Checks the installer window end to end: its buttons and status when no game is found, and
 * detection from a Steam root and from a library listed in libraryfolders.vdf. It also covers
 * folder choice, launching, opening the folder in Explorer and resetting the launch choice in the
 * settings file. Every test owns a Driver in a using block, and Driver.WithSteamPath runs an
 * action with a given Steam path in place. Environment variables changed for the Explorer stub are
 * restored in a finally block so later tests see the normal PATH.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PeakVRHavocInstaller.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Opens_with_every_button_and_says_when_no_game_is_found()
        {
            // A null Steam path leaves detection nothing to find, so the path box stays empty.
            Driver.WithSteamPath(null, () =>
            {
                using (Driver d = new Driver())
                {
                    Assert.True(d.Form.Visible);
                    // Button texts are listed in the order Driver.All walks the form's controls.
                    Assert.Equal(new[] { "Browse", "Update existing mod", "Launch PEAK", "Open folder", "Uninstall mod", "Reset launch choice" }, Driver.All(d.Form).OfType<ModernButton>().Select(b => b.Text));
                    Assert.Equal("", d.PathText);
                    Assert.Equal("PEAK not found / Choose the folder that contains PEAK.exe.", d.Status);
                }
            });
        }

        [Fact]
        public void Detects_the_game_under_the_registry_Steam_root_and_in_its_libraries()
        {
            // The false argument defers opening the form, so it can be opened inside WithSteamPath
            // after the game folder has moved.
            using (Driver d = new Driver(false))
            {
                string steam = Path.Combine(d.Scratch, "Steam"), common = Path.Combine(steam, "steamapps", "common");
                Directory.CreateDirectory(common); Directory.Move(d.Game(), Path.Combine(common, "PEAK"));
                // Separators are unified before comparing, since the form may show backslashes,
                // and the first form is disposed before a second is opened.
                Driver.WithSteamPath(steam, () => { d.Open(); Assert.Equal(Path.Combine(common, "PEAK"), d.PathText.Replace('\\', '/')); Assert.StartsWith("Ready to install / ", d.Status); d.Form.Dispose(); });

                string library = Path.Combine(d.Scratch, "Library"), libraryCommon = Path.Combine(library, "steamapps", "common");
                Directory.CreateDirectory(libraryCommon); Directory.Move(Path.Combine(common, "PEAK"), Path.Combine(libraryCommon, "PEAK"));
                // Entry 0 lists the Steam root, which no longer holds the game, and entry 1 lists
                // the new library, so only reading this file finds the game.
                File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
                Driver.WithSteamPath(steam, () => { d.Open(); Assert.Equal(Path.Combine(libraryCommon, "PEAK"), d.PathText.Replace('\\', '/')); Assert.StartsWith("Ready to install / ", d.Status); });
            }
        }

        [Fact]
        public void Browse_takes_the_chosen_folder_on_OK_and_nothing_on_Cancel()
        {
            using (Driver d = new Driver())
            {
                d.Chosen = d.Game();
                // Chosen is set first, so Cancel is tested with a folder on offer and must change
                // neither the path nor the status.
                d.PathText = ""; string status = d.Status; d.Click("Browse", DialogResult.Cancel);
                Assert.Equal("", d.PathText); Assert.Equal(status, d.Status);
                d.Click("Browse", DialogResult.OK);
                Assert.Equal(d.Chosen, d.PathText); Assert.Equal("Folder selected / Install or update the VR mod when you're ready.", d.Status);
            }
        }

        [Fact]
        public void Launch_falls_back_to_the_game_exe_when_Steam_cannot_start_it()
        {
            using (Driver d = new Driver())
            {
                string game = d.Game();
                d.Click("Launch PEAK");
                // The test expects the started.log text to appear even though Steam cannot start
                // the game, so the fallback must run the game exe directly.
                Assert.StartsWith("PEAK started", Driver.WaitFor(Path.Combine(game, "started.log")));
            }
        }

        [Fact]
        public void Open_folder_shows_an_existing_folder_in_Explorer_as_one_argument()
        {
            using (Driver d = new Driver())
            {
                string log = Path.Combine(d.Scratch, "explorer.log"), path = Environment.GetEnvironmentVariable("PATH");
                // Putting the stubs first on PATH makes Explorer resolve to the stub, which writes
                // to the file named by EXPLORER_LOG.
                Environment.SetEnvironmentVariable("EXPLORER_LOG", log); Environment.SetEnvironmentVariable("PATH", Driver.Stubs + Path.PathSeparator + path);
                try
                {
                    // The missing folder goes first: had it started Explorer, its line would come first in the log.
                    d.PathText = Path.Combine(d.Scratch, "missing"); d.Click("Open folder");
                    // A folder name with a space checks that the path reaches Explorer as one
                    // argument rather than split in two.
                    string game = d.Game("My Games"); d.Click("Open folder");
                    string[] shown = Driver.WaitFor(log).Split('\n');
                    Assert.Equal("Explorer: " + game, shown[0]); Assert.Contains("PEAK.exe", shown);
                }
                finally { Environment.SetEnvironmentVariable("EXPLORER_LOG", null); Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        [Fact]
        public void Reset_launch_choice_sets_the_two_values_and_keeps_every_other_line()
        {
            using (Driver d = new Driver())
            {
                string cfg = Path.Combine(d.Game(), Driver.Settings), before = File.ReadAllText(cfg);
                d.Click("Reset launch choice");
                // Deriving the expected text from the old file with exactly two replacements makes
                // any other changed line fail the test.
                Assert.Equal(before.Replace("Ask Launch Mode = false", "Ask Launch Mode = true").Replace("Start Vanilla = true", "Start Vanilla = false"), File.ReadAllText(cfg));
                Assert.Equal("Launch preference reset / Open PEAK from Steam to choose a mode again.", d.Status);
            }
        }

        [Fact]
        public void Reset_launch_choice_without_settings_writes_nothing_and_without_the_exe_refuses()
        {
            using (Driver d = new Driver())
            {
                string game = d.Game(), cfg = Path.Combine(game, Driver.Settings);
                File.Delete(cfg); d.Click("Reset launch choice");
                // With no settings file, the reset still reports success but must not create one.
                Assert.False(File.Exists(cfg)); Assert.StartsWith("Launch preference reset", d.Status);

                File.Delete(Path.Combine(game, "PEAK.exe")); d.Click("Reset launch choice");
                // Exactly one message proves the earlier reset showed none.
                Assert.Equal(new[] { "Select a valid PEAK game folder." }, d.Messages);
            }
        }
    }
}
