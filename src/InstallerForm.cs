/*
 * A fixed-size Windows Forms window that finds a PEAK game folder, updates an existing VR mod
 * install from a zip embedded as a resource, and can remove that mod again. The constructor loads
 * an embedded logo and builds the controls, and FindPeak fills the path box from Steam library
 * folders it finds through Program Files and the registry. Each button handler reads the path box.
 * Install and the ValidTarget check used by Uninstall and ResetLaunch both require PEAK.exe in
 * that folder and no running PEAK process. Files are copied into a per-run folder under local
 * application data before they are overwritten or deleted, and the status labels and a thin
 * progress bar show the latest outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PeakVRHavocInstaller
{
    /// <summary>
    /// The path box, status labels, progress bar and logo are fields so the button handlers can
    /// read and update them after BuildUi has placed them on the form.
    /// </summary>
    sealed class InstallerForm : Form
    {
        readonly TextBox gamePath = new TextBox();
        readonly Label statusTitle = new Label();
        readonly Label statusDetail = new Label();
        readonly ModernProgress progress = new ModernProgress();
        readonly PictureBox logo = new PictureBox();
        /// <summary>
        /// A shared palette used by the labels and status text in BuildUi.
        /// </summary>
        readonly Color text = Color.FromArgb(242, 246, 249), muted = Color.FromArgb(145, 160, 174), accent = Color.FromArgb(77, 201, 255), gold = Color.FromArgb(246, 183, 58);

        public InstallerForm()
        {
            this.Text = "PEAK VR Mod Update - v1.0 / PEAK 3.1";
            // Setting MinimumSize and MaximumSize to the same outer size, together with
            // FixedSingle and no maximize box, keeps the window from being resized.
            ClientSize = new Size(820, 540); this.MinimumSize=this.MaximumSize=new Size(836,579); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(10, 15, 21); this.ForeColor = Color.White; this.Font = new Font("Segoe UI", 10F); this.AutoScaleMode=AutoScaleMode.Dpi; this.DoubleBuffered=true;
            // If the icon cannot be extracted, the exception is ignored and the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            LoadLogo(); BuildUi();
        }

        void LoadLogo()
        {
            try
            {
                // Image.FromStream needs its stream to stay open, so the image is copied into a
                // new Bitmap that outlives the using blocks. A missing resource or a load failure
                // leaves the logo box empty.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PeakVRHavoc.Logo.png"))
                    if (s != null) using (Image img = Image.FromStream(s)) logo.Image = new Bitmap(img);
            }
            catch { }
        }

        void BuildUi()
        {
            Label title = NewLabel("PEAK VR Mod", 34, 30, 460, 40, 24, text, true);
            Label sub = NewLabel("A simple installer for PEAK VR", 36, 73, 420, 24, 10.5F, muted, false);
            Label modes = NewLabel("SteamVR  •  OpenXR  •  PCVR", 36, 101, 320, 21, 9F, accent, false);
            Label version = NewLabel("Version 1.0", 495, 35, 100, 25, 9F, gold, true); version.TextAlign = ContentAlignment.MiddleCenter;
            logo.Left=691; logo.Top=28; logo.Width=96; logo.Height=96; logo.SizeMode=PictureBoxSizeMode.Zoom; logo.BackColor=Color.Transparent;
            Panel line = new Panel(); line.Left=34; line.Top=139; line.Width=759; line.Height=1; line.BackColor=Color.FromArgb(38,53,66);

            CardPanel card = new CardPanel(); card.Left=30; card.Top=158; card.Width=760; card.Height=230;
            Label h = NewLabel("Install location", 24, 18, 300, 25, 11, text, true); h.Parent=card;
            Label detectedNote = NewLabel("PEAK was detected automatically", 474, 20, 258, 21, 8.5F, muted, false); detectedNote.TextAlign=ContentAlignment.MiddleRight; detectedNote.Parent=card;
            Panel field = new Panel(); field.Left=24; field.Top=52; field.Width=550; field.Height=36; field.BackColor=Color.FromArgb(54,70,84); field.Parent=card;
            // FindPeak runs here during construction, so the box starts with the detected folder,
            // or empty when none was found.
            gamePath.Left=1; gamePath.Top=1; gamePath.Width=548; gamePath.Height=34; gamePath.BorderStyle=BorderStyle.None; gamePath.BackColor=Color.FromArgb(11,18,25); gamePath.ForeColor=Color.FromArgb(227,235,241); gamePath.Font=new Font("Segoe UI",10F); gamePath.Text = FindPeak() ?? ""; gamePath.Padding=new Padding(8,8,8,0);
            field.Controls.Add(gamePath);
            ModernButton browse = MakeButton("Browse", 588, 51, 144, 38, false, Browse); card.Controls.Add(browse);
            ModernButton install = MakeButton("Update existing mod", 24, 112, 250, 50, true, Install); install.Font = new Font("Segoe UI Semibold", 11.5F, FontStyle.Bold); card.Controls.Add(install);
            ModernButton launch = MakeButton("Launch PEAK", 286, 112, 140, 50, false, Launch); card.Controls.Add(launch);
            ModernButton folder = MakeButton("Open folder", 438, 112, 140, 50, false, OpenFolder); card.Controls.Add(folder);
            ModernButton remove = MakeButton("Uninstall mod", 590, 112, 142, 50, false, Uninstall); remove.Danger=true; card.Controls.Add(remove);
            ModernButton reset = MakeButton("Reset launch choice", 24, 176, 250, 36, false, ResetLaunch); card.Controls.Add(reset);

            CardPanel status = new CardPanel(); status.Left=30; status.Top=403; status.Width=760; status.Height=83; status.FillColor=Color.FromArgb(14,22,30); status.BorderColor=Color.FromArgb(31,44,56);
            Label dot = NewLabel("●", 20, 14, 20, 22, 10F, Color.FromArgb(75,216,139), true); dot.Parent=status;
            statusTitle.Left=43; statusTitle.Top=13; statusTitle.Width=260; statusTitle.Height=23; statusTitle.Font=new Font("Segoe UI Semibold", 10F, FontStyle.Bold); statusTitle.ForeColor=text; statusTitle.BackColor=Color.Transparent; statusTitle.Parent=status;
            statusDetail.Left=43; statusDetail.Top=36; statusDetail.Width=680; statusDetail.Height=20; statusDetail.Font=new Font("Segoe UI",9F); statusDetail.ForeColor=muted; statusDetail.BackColor=Color.Transparent; statusDetail.Parent=status;
            progress.Left=20; progress.Top=68; progress.Width=720; progress.Height=4; progress.Value=0; status.Controls.Add(progress);
            // The first status depends only on whether detection filled the path box.
            SetStatus(string.IsNullOrWhiteSpace(gamePath.Text) ? "PEAK not found" : "Ready to install", string.IsNullOrWhiteSpace(gamePath.Text) ? "Choose the folder that contains PEAK.exe." : "PEAK was found. Install or update the VR mod whenever you're ready.");
            Label footer = NewLabel("Made by FenveNia  •  Published by BelviTo", 34, 505, 430, 20, 8.5F, muted, false);
            Label credits = NewLabel("PEAK VR Mod  ·  v1.0", 615, 505, 178, 20, 8.5F, muted, false); credits.TextAlign=ContentAlignment.MiddleRight;
            Controls.Add(title); Controls.Add(sub); Controls.Add(modes); Controls.Add(version); Controls.Add(logo); Controls.Add(line); Controls.Add(card); Controls.Add(status); Controls.Add(footer); Controls.Add(credits);
        }

        /// <summary>
        /// With bold set, the label uses the Semibold family and the Bold style. The transparent
        /// background lets the parent card or gradient show through.
        /// </summary>
        Label NewLabel(string value, int x, int y, int w, int h, float size, Color color, bool bold)
        {
            Label l = new Label(); l.Text=value; l.Left=x; l.Top=y; l.Width=w; l.Height=h; l.ForeColor=color; l.BackColor=Color.Transparent; l.Font=new Font(bold?"Segoe UI Semibold":"Segoe UI", size, bold?FontStyle.Bold:FontStyle.Regular); return l;
        }
        ModernButton MakeButton(string value, int x, int y, int w, int h, bool primary, EventHandler click)
        { ModernButton b=new ModernButton(); b.Text=value; b.Left=x; b.Top=y; b.Width=w; b.Height=h; b.Primary=primary; b.Click+=click; return b; }
        void SetStatus(string title, string detail) { statusTitle.Text=title; statusDetail.Text=detail; }
        /// <summary>
        /// Paints a vertical dark gradient, then a faint ellipse (alpha 18) that sits partly above
        /// the top edge to give a glow in the upper right.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle r=this.ClientRectangle;
            using (System.Drawing.Drawing2D.LinearGradientBrush b=new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.FromArgb(9,14,20), Color.FromArgb(12,20,28), 90F)) e.Graphics.FillRectangle(b,r);
            using (SolidBrush glow=new SolidBrush(Color.FromArgb(18,77,201,255))) e.Graphics.FillEllipse(glow, 565, -115, 360, 290);
        }
        void Browse(object sender, EventArgs e) { using(FolderBrowserDialog d=new FolderBrowserDialog()){d.Description="Select the PEAK folder that contains PEAK.exe"; if(d.ShowDialog(this)==DialogResult.OK){gamePath.Text=d.SelectedPath; SetStatus("Folder selected","Install or update the VR mod when you're ready.");}} }
        void Install(object sender, EventArgs e)
        {
            // The text is trimmed but not normalised, so a relative path is resolved against the
            // current directory by the File calls below.
            string target=gamePath.Text.Trim();
            if(!File.Exists(Path.Combine(target,"PEAK.exe")))
            { MessageBox.Show(this,"That folder does not contain PEAK.exe.","PEAK VR Mod",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            // Any process named PEAK blocks the update, because extracting over loaded files would
            // fail.
            if(Process.GetProcessesByName("PEAK").Length>0)
            { MessageBox.Show(this,"Close PEAK first, then run Update existing mod again.","PEAK VR Mod",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            // These two checks return before the try block, so they never disable the form. Inside
            // the try, any exception resets the bar to 0 and shows its message, and finally
            // re-enables the form.
            try
            {
                // The whole form is disabled so nothing can be clicked again while the work runs
                // on the UI thread. Refresh forces a repaint now, because no paint messages are
                // handled until the handler returns. The value 35 is only a fixed intermediate
                // mark.
                Enabled=false; progress.Value=35; SetStatus("Installing PEAK VR Mod","Updating Havoc files; existing third-party dependencies are retained."); Refresh();
                // These paths are relative to the game folder. This is an update, not a fresh
                // install, so the first missing file throws before anything is copied or
                // extracted.
                string[] prerequisites={"winhttp.dll","doorstop_config.ini","BepInEx\\core\\BepInEx.dll","BepInEx\\patchers\\LCVR.Preload.dll","BepInEx\\patchers\\RuntimeDeps\\UnityOpenXR.dll","BepInEx\\patchers\\RuntimeDeps\\openxr_loader.dll","BepInEx\\plugins\\PeakVR-Havoc\\peakvr","BepInEx\\plugins\\PeakVR-Havoc\\RuntimeDeps\\Unity.XR.OpenXR.dll","BepInEx\\plugins\\PEAKLib\\com.github.PEAKModding.PEAKLib.Core.dll","BepInEx\\plugins\\PEAKLib\\com.github.PEAKModding.PEAKLib.UI.dll"};
                foreach(string required in prerequisites) if(!File.Exists(Path.Combine(target,required))) throw new InvalidOperationException("This update requires an existing PEAKVR Havoc installation and its dependencies. Missing: "+required);
                string oldPlugin=Path.Combine(target,"BepInEx\\plugins\\PeakVR-Havoc\\com.pelderel.PeakVR.dll");
                // The old plugin DLL is copied without overwrite into a new BackupRoot folder.
                // Because that folder name is unique per call, the copy does not collide with
                // earlier backups.
                if(File.Exists(oldPlugin)) { string backup=BackupRoot(); string copy=Path.Combine(backup,"BepInEx\\plugins\\PeakVR-Havoc\\com.pelderel.PeakVR.dll"); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(oldPlugin,copy,false); }
                ExtractPayload(target);
                progress.Value=100; SetStatus("Installation complete","Start SteamVR, then launch PEAK normally through Steam.");
                MessageBox.Show(this,"PEAK VR Mod v1.0 is installed.\r\n\r\nStart SteamVR, then launch PEAK normally through Steam.","Installation complete",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex){ progress.Value=0; SetStatus("Installation failed",ex.Message); MessageBox.Show(this,ex.Message,"PEAK VR Mod",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{ Enabled=true; }
        }
        /// <summary>
        /// Writes every payload entry under target and overwrites existing files. Entries are
        /// handled in archive order.
        /// </summary>
        static void ExtractPayload(string target)
        {
            using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("PeakVRHavoc.Payload.zip"))
            {
                if(payload==null) throw new InvalidOperationException("Installer payload is missing.");
                using(ZipArchive archive=new ZipArchive(payload, ZipArchiveMode.Read))
                    foreach(ZipArchiveEntry entry in archive.Entries)
                    {
                        // Containment check: the resolved entry path must start with the target
                        // plus a trailing separator. For example, with target C:\G\PEAK the root
                        // is C:\G\PEAK\, so an entry resolving to C:\G\PEAK2\a.dll fails. Without
                        // the separator that path would pass the prefix test.
                        string outPath=Path.GetFullPath(Path.Combine(target,entry.FullName));
                        string root=Path.GetFullPath(target+Path.DirectorySeparatorChar);
                        if(!outPath.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid installer payload.");
                        // An empty Name marks a directory entry, since its FullName ends in a
                        // slash.
                        if(string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(outPath);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(outPath)); entry.ExtractToFile(outPath,true); }
                    }
            }
        }

        /// <summary>
        /// Returns the full path of a folder that holds PEAK.exe while PEAK is not running.
        /// Failures throw, and callers catch them and show the message.
        /// </summary>
        string ValidTarget()
        { string t=Path.GetFullPath(gamePath.Text.Trim()); if(!File.Exists(Path.Combine(t,"PEAK.exe"))) throw new InvalidOperationException("Select a valid PEAK game folder."); if(Process.GetProcessesByName("PEAK").Length>0) throw new InvalidOperationException("Close PEAK first."); return t; }

        void ResetLaunch(object sender,EventArgs e)
        {
            try
            {
                string t=ValidTarget();
                string cfg=Path.Combine(t,"BepInEx\\config\\com.pelderel.PeakVR.cfg");
                // Multiline regexes keep each key and its spacing through $1 and replace only the
                // value, setting Ask Launch Mode to true and Start Vanilla to false. A missing
                // config is skipped, and the reset status is still shown.
                if(File.Exists(cfg)){string text=File.ReadAllText(cfg); text=Regex.Replace(text,"(?m)^(\\s*Ask Launch Mode\\s*=\\s*).*?$","$1true"); text=Regex.Replace(text,"(?m)^(\\s*Start Vanilla\\s*=\\s*).*?$","$1false"); File.WriteAllText(cfg,text);}
                SetStatus("Launch preference reset","Open PEAK from Steam to choose a mode again.");
            }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"Reset launch choice"); }
        }
        /// <summary>
        /// The folder name is a local timestamp plus the first 8 hex digits of a new GUID, so two
        /// calls in the same second still get different folders.
        /// </summary>
        static string BackupRoot(){ return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelviTo","PEAKVR","Removed",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)); }
        /// <summary>
        /// The file is copied before it is deleted, so a failed copy leaves the original in place.
        /// A missing source is a no-op, and an existing destination makes File.Copy throw.
        /// </summary>
        static void BackupAndRemove(string target,string relative,string backup)
        {
            string source=Path.Combine(target,relative);
            if(!File.Exists(source)) return;
            string dest=Path.Combine(backup,relative); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(source,dest,false); File.Delete(source);
        }
        /// <summary>
        /// Compares SHA-256 digests of the file on disk and the zip entry. A missing file counts as
        /// different. One hasher is reused, one digest after the other.
        /// </summary>
        static bool SameContent(string path,ZipArchiveEntry entry)
        {
            if(!File.Exists(path)) return false;
            using(SHA256 sha=SHA256.Create()){using(FileStream a=File.OpenRead(path)) using(Stream b=entry.Open()) return Convert.ToBase64String(sha.ComputeHash(a))==Convert.ToBase64String(sha.ComputeHash(b));}
        }
        /// <summary>
        /// Only removes what the payload names. Every file under the plugin folder is removed, and
        /// LCVR.Preload.dll only if it matches the payload copy byte for byte, so a different build
        /// that other mods may need is kept. Plugin-folder files that are not in the payload are
        /// left alone.
        /// </summary>
        static void RemoveMod(string target,string backup,bool keepSettings)
        {
            using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("PeakVRHavoc.Payload.zip")) using(ZipArchive archive=new ZipArchive(payload,ZipArchiveMode.Read))
                foreach(ZipArchiveEntry entry in archive.Entries)
                {
                    if(string.IsNullOrEmpty(entry.Name)) continue;
                    // Zip entry names use forward slashes, so they are converted before the
                    // backslash prefix and name checks.
                    string name=entry.FullName.Replace('/','\\');
                    bool havocPlugin=name.StartsWith("BepInEx\\plugins\\PeakVR-Havoc\\",StringComparison.OrdinalIgnoreCase);
                    bool lcvr=name.Equals("BepInEx\\patchers\\LCVR.Preload.dll",StringComparison.OrdinalIgnoreCase) && SameContent(Path.Combine(target,name),entry);
                    if(havocPlugin || lcvr) BackupAndRemove(target,name,backup);
                }
            // The config is only backed up and removed when the user chose not to keep settings.
            if(!keepSettings) BackupAndRemove(target,"BepInEx\\config\\com.pelderel.PeakVR.cfg",backup);
        }
        void Uninstall(object sender,EventArgs e)
        {
            try
            {
                string target=ValidTarget();
                // Declining the first prompt, or choosing Cancel in the second, returns before
                // anything is touched. Yes in the second prompt keeps settings and No removes
                // them.
                if(MessageBox.Show(this,"Remove PEAKVR Havoc? Other mods, shared dependencies and game saves will be kept. Removed files are backed up.","Uninstall PEAK VR Mod",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                DialogResult keep=MessageBox.Show(this,"Keep your VR settings for a future reinstall?","Keep settings?",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
                if(keep==DialogResult.Cancel) return;
                string backup=BackupRoot(); RemoveMod(target,backup,keep==DialogResult.Yes);
                SetStatus("PEAK VR Mod removed","Plugin removed; shared assets, other mods and game saves retained.");
                MessageBox.Show(this,"Mod files removed. Shared dependencies were retained. Backup: "+backup,"Uninstall complete",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex){ SetStatus("Uninstall incomplete",ex.Message); MessageBox.Show(this,ex.Message,"Uninstall failed"); }
        }
        void Launch(object sender, EventArgs e) { try { Process.Start("steam://rungameid/3527290"); SetStatus("Launching PEAK","Steam has been asked to start the game."); } catch { string exe=Path.Combine(gamePath.Text.Trim(),"PEAK.exe"); if(File.Exists(exe)) Process.Start(exe); } }
        /// <summary>
        /// The folder is quoted so paths with spaces reach Explorer as one argument.
        /// </summary>
        void OpenFolder(object sender, EventArgs e) { string folder=gamePath.Text.Trim(); if(Directory.Exists(folder)) Process.Start("explorer.exe","\""+folder+"\""); }
        /// <summary>
        /// Search order is Program Files (x86)\Steam, then the per-user SteamPath, then the machine
        /// InstallPath. In each root the default library is checked before the libraryfolders.vdf
        /// entries. The first folder holding PEAK.exe wins, and null means none was found.
        /// </summary>
        static string FindPeak()
        {
            List<string> roots=new List<string>(); string pf86=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); AddRoot(roots,Path.Combine(pf86,"Steam"));
            // A missing value becomes an empty string through Convert.ToString, which AddRoot then
            // rejects. The registry path may use forward slashes, so they are normalised.
            try { using(RegistryKey k=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam")) if(k!=null) AddRoot(roots,Convert.ToString(k.GetValue("SteamPath")).Replace('/','\\')); } catch {}
            try { using(RegistryKey k=Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Valve\\Steam")) if(k!=null) AddRoot(roots,Convert.ToString(k.GetValue("InstallPath"))); } catch {}
            foreach(string root in roots)
            {
                string candidate=Path.Combine(root,"steamapps","common","PEAK"); if(File.Exists(Path.Combine(candidate,"PEAK.exe"))) return candidate;
                string vdf=Path.Combine(root,"steamapps","libraryfolders.vdf");
                // The vdf escapes backslashes, so "D:\\\\Lib" in the file becomes D:\Lib. Read or
                // parse errors skip this root's libraries.
                if(File.Exists(vdf)) try { string txt=File.ReadAllText(vdf); foreach(Match m in Regex.Matches(txt,@"""path""\s*""([^""]+)""",RegexOptions.IgnoreCase)){ string library=m.Groups[1].Value.Replace("\\\\","\\"); string game=Path.Combine(library,"steamapps","common","PEAK"); if(File.Exists(Path.Combine(game,"PEAK.exe"))) return game; } } catch {}
            }
            return null;
        }
        /// <summary>
        /// Rejects blank or missing folders and case-insensitive duplicates. Insertion order
        /// becomes the search priority.
        /// </summary>
        static void AddRoot(List<string> roots,string path) { if(string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return; foreach(string existing in roots) if(string.Equals(existing,path,StringComparison.OrdinalIgnoreCase)) return; roots.Add(path); }

        /// <summary>
        /// Disposes the Bitmap copy that LoadLogo created.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing && logo.Image!=null) logo.Image.Dispose(); base.Dispose(disposing); }
    }
}
