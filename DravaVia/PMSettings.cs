/*
 * Holds the client's identity, language and monitor window placement, stored as JSON in
 * settings.json in the program's data folder. Load reads that file or falls back to defaults.
 * While the user-config.done marker or settings.json is missing, it also finds the newest matching
 * user.config under local application data folders named like *Ellatia*, copies four values out of
 * it by regular expression, writes the marker and saves. Save and SaveMonitorFormState write to
 * the static path set by Load, so Load must run before any Save.
 */
using DravaVia.API;
using DravaVia.Global;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DravaVia
{
    class PMSettings
    {
        /// <summary>
        /// Collects matching files in path and all its subfolders, depth first; a folder that
        /// denies access adds only what was gathered before the exception, and the search goes on
        /// in its siblings.
        /// </summary>
        private static List<string> GetFiles(string path, string pattern)
        {
            var files = new List<string>();

            try
            {
                files.AddRange(Directory.GetFiles(path, pattern, SearchOption.TopDirectoryOnly));
                foreach (var directory in Directory.GetDirectories(path))
                    files.AddRange(GetFiles(directory, pattern));
            }
            catch (UnauthorizedAccessException)
            {
            }
            return files;
        }

        public string AccountUID { get; set; } = "";
        public string ClientUID { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string CurrentLanguage { get; set; } = "";
        public bool Monitor_Visible { get; set; }
        public int Monitor_WindowState { get; set; }
        /// <summary>
        /// Defaults used without a settings file: a 400 by 600 window at 200,200.
        /// </summary>
        public int Monitor_X { get; set; } = 200;
        public int Monitor_Y { get; set; } = 200;
        public int Monitor_W { get; set; } = 400;
        public int Monitor_H { get; set; } = 600;

        /// <summary>
        /// Set by every Load call and used as the target of Save.
        /// </summary>
        static string fn;
        public static PMSettings Load()
        {
            PMSettings res = null;
            fn = Path.Combine(DravaViaProgram.DataFolder, "settings.json");
            if (File.Exists(fn))
            {
                try
                {
                    res = SimpleJson.DeserializeObject<PMSettings>(File.ReadAllText(fn));
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            // A missing or unreadable file gives a default instance; a read or parse error is
            // logged.
            if (res == null)
                res = new PMSettings();

            string done_flag = Path.Combine(DravaViaProgram.DataFolder, "user-config.done");

            if (!File.Exists(done_flag) || !File.Exists(fn))
            {
                // The "Local" folder that sits beside the roaming application data folder.
                string path = Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)), "Local");
                if (Directory.Exists(path))
                {
                    DateTime lastSettings = DateTime.MinValue;
                    string filename = "";
                    foreach (var folder in Directory.GetDirectories(path, "*Ellatia*"))
                    {
                        foreach (var settingsFN in GetFiles(folder, "user.config"))
                        {
                            // Only config paths containing DravaVia.exe_StrongName_ and not
                            // containing GmbH are considered.
                            if (settingsFN.Contains("DravaVia.exe_StrongName_") && !settingsFN.Contains("GmbH"))
                            {
                                var fi = new FileInfo(settingsFN);
                                var fiDate = fi.CreationTime;
                                // Each file is rated by the latest of its creation, write and
                                // access times; with >=, a later file with an equal time replaces
                                // an earlier one.
                                if (fi.LastWriteTime > fiDate) fiDate = fi.LastWriteTime;
                                if (fi.LastAccessTime > fiDate) fiDate = fi.LastAccessTime;
                                if (fiDate >= lastSettings)
                                {
                                    lastSettings = fiDate;
                                    filename = settingsFN;
                                    Log.Write($"Using config fromm {filename}");
                                }
                            }
                        }
                    }
                    // When no file matched, nothing is imported and no marker is written, so the
                    // search runs again on the next Load.
                    if (File.Exists(filename))
                    {
                        var setts = File.ReadAllText(filename);
                        // Each value is the text of the <value> element inside the named
                        // <setting>; a setting that is not found yields an empty string.
                        res.AccountUID = System.Text.RegularExpressions.Regex.Match(setts, @"<setting name=""AccountUID""[^>]*>\s+<value>([^<]*)</value>\s+</setting>").Groups[1].Value;
                        res.ClientUID = System.Text.RegularExpressions.Regex.Match(setts, @"<setting name=""ClientUID""[^>]*>\s+<value>([^<]*)</value>\s+</setting>").Groups[1].Value;
                        res.ClientName = System.Text.RegularExpressions.Regex.Match(setts, @"<setting name=""ClientName""[^>]*>\s+<value>([^<]*)</value>\s+</setting>").Groups[1].Value;
                        res.CurrentLanguage = System.Text.RegularExpressions.Regex.Match(setts, @"<setting name=""CurrentLanguage""[^>]*>\s+<value>([^<]*)</value>\s+</setting>").Groups[1].Value;
                        // With the marker present and settings.json existing, later Loads skip the
                        // import.
                        File.WriteAllText(done_flag, DateTime.Now.ToString());
                        res.Save();
                    }
                }
            }

            // Makes sure settings.json exists after the first Load, even with defaults only.
            if (!File.Exists(fn))
                res.Save();

            return res;
        }

        public void Save()
        {
            File.WriteAllText(fn, SimpleJson.SerializeObject(this));
        }

        public void SaveMonitorFormState(Form frm, bool vis)
        {
            Monitor_WindowState = (int)frm.WindowState;
            Monitor_Visible = vis;
            // A minimized form is off screen; its place and size before are kept.
            var bounds = frm.WindowState == FormWindowState.Minimized ? frm.RestoreBounds : frm.Bounds;
            Monitor_X = bounds.Left;
            Monitor_Y = bounds.Top;
            Monitor_W = bounds.Width;
            Monitor_H = bounds.Height;
            Save();
        }
    }
}
