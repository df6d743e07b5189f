/*
 * Turns dropped files and folders into full, deduplicated paths of main resource files. If a
 * folder was among the dropped items, the paths are registered as a new folder group; otherwise
 * they are appended to the single-file group. Archive passwords are resolved first from a
 * per-session dictionary and then from text password libraries beside the executable and beside
 * the archive, and verified passwords are written back to both. Personal settings, recent folders
 * and recent files are kept as line-based text files under local application data. The
 * loadingSettings flag suppresses saving while settings are being applied. After any registration,
 * the category list and source tabs are rebuilt from pakFiles, activeSourceGroup and folderGroup.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Jalvelin.Editor;

namespace Jalvelin.Editor
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Filters dropped files one by one and scans dropped folders recursively. Only the first
        /// dropped folder becomes singleFolderRoot. If any folder was dropped, every collected path
        /// forms one folder group, including loose files dropped alongside it. Otherwise the paths
        /// are appended to the single-file group. Example: dropping a.pak together with folder D
        /// gives a folder group named after D, holding a.pak plus every resource found under D's
        /// search roots.
        /// </summary>
        private void OnFileDragDrop(object sender, DragEventArgs e)
        {
            // A drop that carries no file list, for example plain text, is ignored without any
            // message.
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped == null || dropped.Length == 0)
            {
                return;
            }

            List<string> paths = new List<string>();
            // The set ignores case, so a file reached twice is listed once. That happens when it
            // is dropped directly and also found inside a dropped folder, or when it is reached
            // through both its sidecar and itself.
            HashSet<string> unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string singleFolderRoot = null;
            try
            {
                foreach (string item in dropped)
                {
                    if (File.Exists(item))
                    {
                        AddDroppedResource(item, paths, unique);
                    }
                    else if (Directory.Exists(item))
                    {
                        // Only the first folder is recorded; later folders still contribute files,
                        // but the group takes its name and root from the first one.
                        if (singleFolderRoot == null)
                        {
                            singleFolderRoot = Path.GetFullPath(item);
                        }

                        // GetResourceSearchRoots decides which folders under the dropped item are
                        // scanned, and each returned folder is scanned including all its
                        // subdirectories.
                        foreach (string folder in GetResourceSearchRoots(item))
                        {
                            string[] candidates = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
                            // Sorting with an ordinal, case-insensitive comparer gives a stable
                            // entry order regardless of the order the file system returns.
                            Array.Sort(candidates, StringComparer.OrdinalIgnoreCase);
                            foreach (string candidate in candidates)
                            {
                                AddDroppedResource(candidate, paths, unique);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the scan, such as an access error, aborts the whole drop
                // after logging and showing it; nothing collected before the failure is
                // registered.
                BugLog.Write(ex, "拖拽读取资源");
                MessageBox.Show(this, ex.Message, "拖拽读取失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Reached when the drop held only unsupported files, or sidecars whose main file could
            // not be found.
            if (paths.Count == 0)
            {
                MessageBox.Show(this, "拖入内容中没有找到 PAK、JPK、HGE PDB/PDX、GOH ROM、WIL/WIX 或 WZL/WZX 资源文件。", "拖拽打开", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A folder drop replaces the current folder group, so discarding unsaved work is
            // confirmed here first. The append path confirms inside
            // ActivateSourceGroupForRegistration, and only when it must switch groups.
            if (!string.IsNullOrEmpty(singleFolderRoot))
            {
                if (!ConfirmDiscard())
                {
                    return;
                }

                RegisterFolderPakPaths(paths.ToArray(), singleFolderRoot);
            }
            else
            {
                AppendDroppedPakPaths(paths.ToArray());
            }
        }

        /// <summary>
        /// Maps one file to the main resource it belongs to and adds its full path if it is not
        /// already present. Main files (.pak, .jpk, .pdb, .rom, .wil, .wzl) are taken as they are.
        /// Index sidecars (.pdx, .wix, .wzx) are redirected to their partner, so the list shows
        /// only main files. Other extensions, and sidecars without a partner, are skipped. Example:
        /// dropping map.wix next to map.wil adds map.wil's full path, and dropping both still adds
        /// it once.
        /// </summary>
        private static void AddDroppedResource(string path, IList<string> paths, ISet<string> unique)
        {
            // Lowercasing makes the extension checks case-insensitive, so ".PAK" matches ".pak".
            string extension = Path.GetExtension(path).ToLowerInvariant();
            string resource = null;
            if (extension == ".pak" || extension == ".jpk" || extension == ".pdb" ||
                extension == ".rom" || extension == ".wil" || extension == ".wzl")
            {
                resource = path;
            }
            else if (extension == ".pdx")
            {
                resource = FindSiblingFile(path, ".pdb");
            }
            else if (extension == ".wix")
            {
                resource = FindSiblingFile(path, ".wil");
            }
            else if (extension == ".wzx")
            {
                resource = FindSiblingFile(path, ".wzl");
            }

            // The File.Exists check also skips a file that disappeared between the folder listing
            // and this call.
            if (string.IsNullOrEmpty(resource) || !File.Exists(resource))
            {
                return;
            }

            // Normalising to a full path lets the unique set catch relative and absolute spellings
            // of the same file.
            string full = Path.GetFullPath(resource);
            if (unique.Add(full))
            {
                paths.Add(full);
            }
        }

        /// <summary>
        /// Finds the main file paired with an index sidecar. The direct extension swap is tried
        /// first. Otherwise the sidecar's folder is scanned for a file with the same base name and
        /// the wanted extension, compared ignoring case. Returns null when the folder is missing or
        /// nothing matches.
        /// </summary>
        private static string FindSiblingFile(string sidecarPath, string extension)
        {
            string exact = Path.ChangeExtension(sidecarPath, extension);
            if (File.Exists(exact))
            {
                return exact;
            }

            string folder = Path.GetDirectoryName(sidecarPath);
            string baseName = Path.GetFileNameWithoutExtension(sidecarPath);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }

            // Only the sidecar's own folder is searched, not its subfolders; the first match in
            // listing order wins.
            foreach (string candidate in Directory.GetFiles(folder))
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(candidate), baseName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetExtension(candidate), extension, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            return null;
        }

        private void RegisterDroppedPakPaths(string[] paths)
        {
            RegisterDroppedPakPathsCore(paths, false);
        }

        private void AppendDroppedPakPaths(string[] paths)
        {
            RegisterDroppedPakPathsCore(paths, true);
        }

        /// <summary>
        /// Adds files to the single-file group. With append false, the current archive state is
        /// disposed and the given paths form the new list; with append true, files already in
        /// pakFiles are skipped. Each new entry takes its password from LookupPakPassword. That
        /// password may be null, which makes NeedsPasswordPrompt return true for the entry.
        /// </summary>
        private void RegisterDroppedPakPathsCore(string[] paths, bool append)
        {
            if (paths == null || paths.Length == 0)
            {
                return;
            }

            // Switching into the single-file group may need the user's consent to discard changes;
            // declining returns here with everything unchanged.
            if (!ActivateSourceGroupForRegistration(singleFileGroup))
            {
                return;
            }

            // existing is filled from the current list only in append mode; in replace mode it
            // only removes duplicates within paths itself.
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (append)
            {
                foreach (PakFileEntry entry in pakFiles)
                {
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.Path))
                    {
                        existing.Add(Path.GetFullPath(entry.Path));
                    }
                }
            }
            List<PakFileEntry> fresh = new List<PakFileEntry>();
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                string full = Path.GetFullPath(path);
                // existing.Add both tests and records the path, so a path repeated within the same
                // call is taken only once.
                if (!File.Exists(full) || !existing.Add(full))
                {
                    continue;
                }
                fresh.Add(new PakFileEntry { Path = full, Password = LookupPakPassword(full) });
            }

            // When nothing is new, append mode tells the user every file was already listed.
            // Replace mode returns silently and does not dispose anything.
            if (fresh.Count == 0)
            {
                if (append)
                {
                    SetStatus("拖入的资源文件已在当前列表中。");
                }
                return;
            }

            if (!append)
            {
                DisposePak();
            }
            // The flag is raised while the list box is filled and lowered before categories are
            // refreshed.
            changingPakSelection = true;
            foreach (PakFileEntry entry in fresh)
            {
                // pakFiles and pakFileList.Items are filled in step, so list index i refers to
                // pakFiles[i]; the recent-file handler relies on this when it selects an entry by
                // pakFiles index.
                pakFiles.Add(entry);
                pakFileList.Items.Add(entry);
            }
            if (!append)
            {
                pakFileList.SelectedIndex = -1;
            }
            changingPakSelection = false;
            RefreshCategories();
            // The folder shown and recorded in history is whatever GetProjectRootFolder returns;
            // an empty result is shown but not added to recents.
            string commonRoot = GetProjectRootFolder();
            SetCurrentFolderDisplay(commonRoot);
            if (!string.IsNullOrEmpty(commonRoot))
            {
                AddRecentFolder(commonRoot);
            }
            SetStatus(string.Format(append
                ? "已追加 {0} 个资源文件，当前列表共 {1} 个。"
                : "已登记 {0} 个资源文件；支持 PAK/JPK、HGE PDB/PDX、GOH ROM，WIL/WIX、WZL/WZX 成对读取且左侧仅显示主文件。",
                fresh.Count, pakFiles.Count));
        }

        /// <summary>
        /// Builds a new folder group from the given paths and makes it the active group, replacing
        /// any earlier folder group. The name is the root's last segment, or a fixed fallback when
        /// there is no root. RootFolder is a full path with trailing separators trimmed, so
        /// "D:\res\" and "D:\res" land on the same recent entry. If no file survives filtering, the
        /// method returns with the current state untouched.
        /// </summary>
        private void RegisterFolderPakPaths(string[] paths, string rootFolder)
        {
            if (paths == null || paths.Length == 0)
            {
                return;
            }

            SourceGroup group = new SourceGroup
            {
                Name = string.IsNullOrWhiteSpace(rootFolder) ? "文件夹" : new DirectoryInfo(rootFolder).Name,
                RootFolder = string.IsNullOrWhiteSpace(rootFolder) ? null : Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                IsFolder = true
            };
            HashSet<string> unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                string full = Path.GetFullPath(path);
                if (File.Exists(full) && unique.Add(full))
                {
                    group.Entries.Add(new PakFileEntry { Path = full, Password = LookupPakPassword(full) });
                }
            }

            if (group.Entries.Count == 0)
            {
                return;
            }

            // Stores the outgoing group's selected index so it can be restored on switching back.
            // This is skipped when the outgoing group is the old folder group, because that group
            // is being replaced.
            if (activeSourceGroup != null && activeSourceGroup != folderGroup)
            {
                activeSourceGroup.LastActiveIndex = activePakIndex;
            }
            // The open archive is disposed before the group fields are swapped, and
            // BindActiveSourceGroup then binds the controls to the new group.
            DisposeCurrentPak();
            folderGroup = group;
            activeSourceGroup = folderGroup;
            // pakFiles becomes the group's own Entries list, so later additions through pakFiles
            // land in this group.
            pakFiles = folderGroup.Entries;
            // -1 means no entry is open yet; the status text asks the user to double-click one.
            activePakIndex = -1;
            BindActiveSourceGroup();
            SetCurrentFolderDisplay(folderGroup.RootFolder);
            if (!string.IsNullOrEmpty(folderGroup.RootFolder))
            {
                AddRecentFolder(folderGroup.RootFolder);
            }
            SetStatus(string.Format("已打开文件夹资源组，共 {0} 个补丁；双击条目开始查看和编辑。", pakFiles.Count));
        }

        /// <summary>
        /// Makes target the active source group. If it is already active, this returns true at once
        /// without asking, since nothing is discarded. It returns false for a null target or when
        /// the user declines to discard changes. Otherwise it follows the same order as folder
        /// registration: save LastActiveIndex, dispose the current archive, swap group and list,
        /// reset the index, then rebind.
        /// </summary>
        private bool ActivateSourceGroupForRegistration(SourceGroup target)
        {
            if (target == null)
            {
                return false;
            }
            if (activeSourceGroup == target)
            {
                return true;
            }
            if (!ConfirmDiscard())
            {
                return false;
            }

            if (activeSourceGroup != null)
            {
                activeSourceGroup.LastActiveIndex = activePakIndex;
            }
            DisposeCurrentPak();
            activeSourceGroup = target;
            pakFiles = target.Entries;
            activePakIndex = -1;
            BindActiveSourceGroup();
            return true;
        }

        /// <summary>
        /// The recent-folder list is stored per user under local application data, one path per
        /// line.
        /// </summary>
        private string RecentFolderFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETmir2Editor", "recent-folders.txt");
            }
        }

        private string RecentFileFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETmir2Editor", "recent-files.txt");
            }
        }

        /// <summary>
        /// Personal settings are stored as key=value lines in the same per-user folder as the
        /// history files.
        /// </summary>
        private string PersonalSettingsFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETmir2Editor", "settings.txt"); }
        }

        /// <summary>
        /// The password library beside the executable; of the password files read by
        /// LookupPakPassword, this is the only one that gets written.
        /// </summary>
        private string PakPasswordFile
        {
            get { return Path.Combine(Application.StartupPath, "pak密码.txt"); }
        }

        /// <summary>
        /// Looks in the session dictionary first, keyed by normalised path. Then it reads up to
        /// four library files in this order: two names in the executable's folder, then the same
        /// two names in the archive's folder. The first matching record wins, and null means no
        /// password is known. visited skips a file already read, which happens when the archive's
        /// folder string equals the startup path.
        /// </summary>
        private string LookupPakPassword(string pakPath)
        {
            string sessionPassword;
            if (sessionPakPasswords.TryGetValue(NormalizePakPath(pakPath), out sessionPassword))
            {
                return sessionPassword;
            }

            string folder = Path.GetDirectoryName(pakPath);
            List<string> files = new List<string> { PakPasswordFile, Path.Combine(Application.StartupPath, "Pak.txt") };
            if (!string.IsNullOrEmpty(folder))
            {
                files.Add(Path.Combine(folder, "pak密码.txt"));
                files.Add(Path.Combine(folder, "Pak.txt"));
            }
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (!visited.Add(file) || !File.Exists(file))
                {
                    continue;
                }
                try
                {
                    // Library files are read on every lookup, so records edited outside the
                    // program are picked up the next time an archive is registered.
                    foreach (string line in PasswordTextFile.ReadAllLines(file))
                    {
                        string key;
                        string password;
                        if (PasswordTextFile.TryParseRecord(line, out key, out password) && PasswordKeyMatches(key, pakPath))
                        {
                            return password;
                        }
                    }
                }
                catch
                {
                    // 密码库损坏时不影响打开素材，用户可稍后在界面重新输入。
                }
            }
            return null;
        }

        /// <summary>
        /// Produces the key used for session passwords. When GetFullPath throws, for example on
        /// invalid characters, it falls back to the trimmed raw text so a malformed path still
        /// yields a stable key. null is treated as the empty string.
        /// </summary>
        private static string NormalizePakPath(string path)
        {
            try
            {
                return Path.GetFullPath(path ?? string.Empty);
            }
            catch
            {
                return (path ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Three rules are tried in order. First, exact case-insensitive text. Second, when both
        /// paths are rooted, comparison of their full paths. Third, the key is a bare file name
        /// that equals the archive's file name. Example: key "data.pak" matches both
        /// "C:\game\data.pak" and "D:\x\data.pak"; key "sub\data.pak" fails the third rule because
        /// its file name differs from the key. An empty key never matches.
        /// </summary>
        private static bool PasswordKeyMatches(string key, string pakPath)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            if (string.Equals(key, pakPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (Path.IsPathRooted(key) && Path.IsPathRooted(pakPath))
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(key), Path.GetFullPath(pakPath), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // 保留旧文件名兼容判断。
                }
            }
            // The first comparison holds only when the key has no folder part, so records with
            // partial paths cannot fall through to file-name matching.
            return string.Equals(key, Path.GetFileName(key), StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(key, Path.GetFileName(pakPath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The session value overrides any library record in LookupPakPassword for the rest of the
        /// run. Only a null password is ignored; an empty string is stored.
        /// </summary>
        private void RememberPakPasswordForSession(string pakPath, string password)
        {
            if (string.IsNullOrEmpty(pakPath) || password == null)
            {
                return;
            }
            sessionPakPasswords[NormalizePakPath(pakPath)] = password;
        }

        /// <summary>
        /// The session entry is removed only if it still equals the rejected password, compared
        /// ordinally, so a newer password stored in the meantime is kept.
        /// </summary>
        private void ForgetRejectedSessionPassword(string pakPath, string rejectedPassword)
        {
            if (string.IsNullOrEmpty(pakPath))
            {
                return;
            }
            string key = NormalizePakPath(pakPath);
            string current;
            if (sessionPakPasswords.TryGetValue(key, out current) &&
                string.Equals(current, rejectedPassword, StringComparison.Ordinal))
            {
                sessionPakPasswords.Remove(key);
            }
        }

        /// <summary>
        /// A prompt is needed when no password is known or the last one was rejected; a null entry
        /// never needs one.
        /// </summary>
        private static bool NeedsPasswordPrompt(PakFileEntry entry)
        {
            return entry != null && (entry.Password == null || entry.PasswordRejected);
        }

        /// <summary>
        /// Clears the entry's password and marks it rejected and failed, so NeedsPasswordPrompt
        /// returns true next time. The session copy is dropped too, so LookupPakPassword falls back
        /// to the library files. The old password is captured before clearing because
        /// ForgetRejectedSessionPassword compares against it.
        /// </summary>
        private void MarkPasswordRejectedForRetry(PakFileEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            string rejected = entry.Password;
            entry.Password = null;
            entry.PasswordFromPrompt = false;
            entry.PasswordRejected = true;
            entry.OpenFailed = true;
            ForgetRejectedSessionPassword(entry.Path, rejected);
        }

        /// <summary>
        /// The session store is updated first, so the verified password keeps working even if
        /// writing the file fails. The first matching library record is replaced in place, or a new
        /// one is appended. The record is keyed by the normalised full path, so a bare-name record
        /// matched by the file-name rule is rewritten as a full-path record. The whole file is
        /// rewritten, and a failure is logged and shown as a warning.
        /// </summary>
        private void SavePakPasswordToLibrary(string pakPath, string password)
        {
            if (string.IsNullOrEmpty(pakPath) || password == null)
            {
                return;
            }
            RememberPakPasswordForSession(pakPath, password);

            try
            {
                List<string> lines = File.Exists(PakPasswordFile)
                    ? new List<string>(PasswordTextFile.ReadAllLines(PakPasswordFile))
                    : new List<string>();
                bool replaced = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    string key;
                    string oldPassword;
                    if (PasswordTextFile.TryParseRecord(lines[i], out key, out oldPassword) &&
                        PasswordKeyMatches(key, pakPath))
                    {
                        lines[i] = PasswordTextFile.FormatRecord(NormalizePakPath(pakPath), password);
                        replaced = true;
                        break;
                    }
                }
                if (!replaced)
                {
                    lines.Add(PasswordTextFile.FormatRecord(NormalizePakPath(pakPath), password));
                }
                PasswordTextFile.WriteAllLines(PakPasswordFile, PasswordTextFile.NormalizeRecords(lines));
            }
            catch (Exception ex)
            {
                BugLog.Write(ex, "保存已验证密码：" + pakPath);
                MessageBox.Show(this, "密码已验证正确，但保存到密码管理失败：\r\n" + ex.Message,
                    "密码管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }


        /// <summary>
        /// Reads key=value lines and applies them to the settings controls while loadingSettings is
        /// raised. During that time SavePersonalSettings and OnPersonalSettingChanged return early,
        /// so control changes cannot save a half-loaded state. Missing keys leave controls as they
        /// are, and unknown keys are ignored. An exception abandons the remaining keys, and
        /// whatever was applied before it stays.
        /// </summary>
        private void LoadPersonalSettings()
        {
            if (!File.Exists(PersonalSettingsFile))
            {
                return;
            }
            bool migratedExportDigits = false;

            loadingSettings = true;
            try
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string rawLine in File.ReadAllLines(PersonalSettingsFile))
                {
                    // Lines are split at the first '=', so a value may itself contain '='. Lines
                    // with no '=' or with an empty key are skipped, and a later duplicate key
                    // overrides an earlier one.
                    int separator = rawLine.IndexOf('=');
                    if (separator > 0)
                    {
                        values[rawLine.Substring(0, separator)] = rawLine.Substring(separator + 1);
                    }
                }

                LoadCheck(values, "OccupiedPrompt", settingOccupiedPrompt);
                LoadCheck(values, "ReadOnlyPrompt", settingReadOnlyPrompt);
                LoadCheck(values, "AutoClassify", settingAutoClassify);
                LoadCheck(values, "AutoGraphics", settingAutoGraphics);
                LoadCheck(values, "ArrowKeys", settingArrowKeys);
                LoadCheck(values, "LegacySelection", settingLegacySelection);
                LoadCheck(values, "NonExclusive", settingNonExclusiveOpen);
                LoadCheck(values, "LegacyEdit", settingLegacyEdit);
                LoadNumber(values, "HistoryCount", settingHistoryCount);
                LoadNumber(values, "ExportDigits", settingExportDigits);
                // A file without this marker has export digits forced to 6, overriding the stored
                // value. The save after loading writes the marker, so the reset happens only once.
                if (!values.ContainsKey("ExportDigitsDefault6V2"))
                {
                    settingExportDigits.Value = 6;
                    migratedExportDigits = true;
                }
                LoadCombo(values, "WzlFormat", settingWzlFormat);
                LoadCombo(values, "WilFormat", settingWilFormat);
                string showTipValue;
                if (values.TryGetValue("ShowBatchExportSelectionTip", out showTipValue))
                {
                    showBatchExportSelectionTip = showTipValue == "1" || showTipValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                string themeValue;
                if (values.TryGetValue("Theme", out themeValue))
                {
                    ApplyThemeByName(themeValue);
                }
                foreach (KeyValuePair<string, CheckBox> pair in categorySettingChecks)
                {
                    LoadCheck(values, "Category." + pair.Key, pair.Value);
                }
            }
            catch
            {
                // 个性化设置损坏时回退默认设置，不能影响工具启动。
            }
            finally
            {
                loadingSettings = false;
            }
            // This must run after the finally block: while loadingSettings is raised,
            // SavePersonalSettings would return without writing.
            if (migratedExportDigits)
            {
                SavePersonalSettings();
            }
        }

        /// <summary>
        /// Only "1" or "true" (any case) check the box; any other stored value unchecks it, and an
        /// absent key leaves it alone.
        /// </summary>
        private static void LoadCheck(Dictionary<string, string> values, string key, CheckBox control)
        {
            string value;
            if (control != null && values.TryGetValue(key, out value))
            {
                control.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Non-numeric text is ignored, and numbers are clamped to the control's range. Example:
        /// with Maximum 50, a stored 99 becomes 50.
        /// </summary>
        private static void LoadNumber(Dictionary<string, string> values, string key, NumericUpDown control)
        {
            string value;
            int number;
            if (control != null && values.TryGetValue(key, out value) && int.TryParse(value, out number))
            {
                control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, number));
            }
        }

        /// <summary>
        /// Indexes outside the current item count are ignored, leaving the existing selection.
        /// </summary>
        private static void LoadCombo(Dictionary<string, string> values, string key, ComboBox control)
        {
            string value;
            int index;
            if (control != null && values.TryGetValue(key, out value) &&
                int.TryParse(value, out index) && index >= 0 && index < control.Items.Count)
            {
                control.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current control values on every call. The key names
        /// must match those read in LoadPersonalSettings, and both export-digit markers are always
        /// written.
        /// </summary>
        private void SavePersonalSettings()
        {
            if (loadingSettings)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PersonalSettingsFile));
                List<string> lines = new List<string>();
                lines.Add("OccupiedPrompt=" + (settingOccupiedPrompt.Checked ? "1" : "0"));
                lines.Add("ReadOnlyPrompt=" + (settingReadOnlyPrompt.Checked ? "1" : "0"));
                lines.Add("AutoClassify=" + (settingAutoClassify.Checked ? "1" : "0"));
                lines.Add("AutoGraphics=" + (settingAutoGraphics.Checked ? "1" : "0"));
                lines.Add("ArrowKeys=" + (settingArrowKeys.Checked ? "1" : "0"));
                lines.Add("LegacySelection=" + (settingLegacySelection.Checked ? "1" : "0"));
                lines.Add("NonExclusive=" + (settingNonExclusiveOpen.Checked ? "1" : "0"));
                lines.Add("LegacyEdit=" + (settingLegacyEdit.Checked ? "1" : "0"));
                lines.Add("HistoryCount=" + settingHistoryCount.Value.ToString());
                lines.Add("ExportDigits=" + settingExportDigits.Value.ToString());
                lines.Add("ExportDigitsDefault6=1");
                lines.Add("ExportDigitsDefault6V2=1");
                lines.Add("WzlFormat=" + settingWzlFormat.SelectedIndex.ToString());
                lines.Add("WilFormat=" + settingWilFormat.SelectedIndex.ToString());
                lines.Add("ShowBatchExportSelectionTip=" + (showBatchExportSelectionTip ? "1" : "0"));
                // Without a current theme, a fixed default theme name is written so the next load
                // still has a Theme value.
                lines.Add("Theme=" + (currentTheme == null ? "烟晶黑" : currentTheme.Name));
                foreach (KeyValuePair<string, CheckBox> pair in categorySettingChecks)
                {
                    lines.Add("Category." + pair.Key + "=" + (pair.Value.Checked ? "1" : "0"));
                }
                PasswordTextFile.WriteAllLines(PersonalSettingsFile, lines);
            }
            catch
            {
                // 无法写入个性化设置时保持当前会话可用。
            }
        }

        /// <summary>
        /// Handles a change to any personal setting. Both history lists are trimmed to the possibly
        /// new limit, then settings and both lists are saved and both menus rebuilt. Categories are
        /// refreshed because the auto-classify and per-category checkboxes decide what
        /// RefreshCategories shows. Example: lowering the limit from 10 to 3 keeps only the three
        /// newest entries, since new entries are inserted at index 0.
        /// </summary>
        private void OnPersonalSettingChanged(object sender, EventArgs e)
        {
            if (loadingSettings)
            {
                return;
            }
            // 10 is used while the history control does not exist yet.
            int maxHistory = (settingHistoryCount == null) ? 10 : (int)settingHistoryCount.Value;
            if (recentFolders.Count > maxHistory)
            {
                recentFolders.RemoveRange(maxHistory, recentFolders.Count - maxHistory);
            }
            if (recentFiles.Count > maxHistory)
            {
                recentFiles.RemoveRange(maxHistory, recentFiles.Count - maxHistory);
            }
            SavePersonalSettings();
            SaveRecentFolders();
            SaveRecentFiles();
            RebuildRecentFolderMenu();
            RebuildRecentFileMenu();
            RefreshCategories();
        }

        /// <summary>
        /// Loads history lines in file order, skipping blanks and exact duplicates, and stops once
        /// the list reaches the limit. When the file is missing, the method returns before
        /// rebuilding the menu. After reading, or after a swallowed read error, the menu is
        /// rebuilt.
        /// </summary>
        private void LoadRecentFolders()
        {
            try
            {
                if (!File.Exists(RecentFolderFile))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(RecentFolderFile))
                {
                    string path = line.Trim();
                    if (path.Length > 0 && !recentFolders.Contains(path))
                    {
                        recentFolders.Add(path);
                    }
                    if (recentFolders.Count >= ((settingHistoryCount == null) ? 10 : (int)settingHistoryCount.Value))
                    {
                        break;
                    }
                }
            }
            catch
            {
                // 历史记录损坏时不影响启动。
            }
            RebuildRecentFolderMenu();
        }

        /// <summary>
        /// Works like LoadRecentFolders, but also rebuilds the menu when the file is missing, so
        /// the placeholder item appears.
        /// </summary>
        private void LoadRecentFiles()
        {
            try
            {
                if (!File.Exists(RecentFileFile))
                {
                    RebuildRecentFileMenu();
                    return;
                }

                foreach (string line in File.ReadAllLines(RecentFileFile))
                {
                    string path = line.Trim();
                    if (path.Length > 0 && !recentFiles.Contains(path))
                    {
                        recentFiles.Add(path);
                    }
                    if (recentFiles.Count >= ((settingHistoryCount == null) ? 10 : (int)settingHistoryCount.Value))
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
            RebuildRecentFileMenu();
        }

        /// <summary>
        /// The per-user folder may not exist yet, so it is created before writing; write errors are
        /// ignored and the in-memory list stays as it is.
        /// </summary>
        private void SaveRecentFiles()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RecentFileFile));
                PasswordTextFile.WriteAllLines(RecentFileFile, recentFiles);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the path to the front of the history. It is made full, earlier entries that differ
        /// only in case are removed, it is inserted at index 0, and the oldest entries beyond the
        /// limit are dropped. Example: [B, A, C] after reopening "a" becomes [a's full path, B, C].
        /// </summary>
        private void AddRecentFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            path = Path.GetFullPath(path);
            recentFiles.RemoveAll(delegate(string item) { return string.Equals(item, path, StringComparison.OrdinalIgnoreCase); });
            recentFiles.Insert(0, path);
            int maxHistory = (settingHistoryCount == null) ? 10 : (int)settingHistoryCount.Value;
            if (recentFiles.Count > maxHistory)
            {
                recentFiles.RemoveRange(maxHistory, recentFiles.Count - maxHistory);
            }
            SaveRecentFiles();
            RebuildRecentFileMenu();
        }

        /// <summary>
        /// Each menu item checks that its file still exists and drops it from history when it is
        /// gone. Otherwise it confirms discarding, appends the file to the single-file group and
        /// selects it by index. The index is set with changingPakSelection raised, and the entry is
        /// then opened through BrowsePakEntry. Each handler captures its own path copy.
        /// </summary>
        private void RebuildRecentFileMenu()
        {
            if (fileButton == null)
            {
                return;
            }
            fileButton.DropDownItems.Clear();
            if (recentFiles.Count == 0)
            {
                fileButton.DropDownItems.Add("暂无历史打开记录").Enabled = false;
                return;
            }
            foreach (string item in recentFiles)
            {
                string path = item;
                fileButton.DropDownItems.Add(path, null, async delegate(object sender, EventArgs e)
                {
                    if (!File.Exists(path))
                    {
                        recentFiles.Remove(path);
                        SaveRecentFiles();
                        RebuildRecentFileMenu();
                        MessageBox.Show(this, "历史文件已经不存在。", "打开文件", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (!ConfirmDiscard())
                    {
                        return;
                    }
                    AppendDroppedPakPaths(new[] { path });
                    // The index is searched for because AppendDroppedPakPaths may skip a file that
                    // is already listed, or the group switch may be declined, in which case the
                    // file is not in pakFiles and nothing opens.
                    int index = pakFiles.FindIndex(delegate(PakFileEntry entry) { return entry != null && string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase); });
                    if (index < 0)
                    {
                        return;
                    }
                    changingPakSelection = true;
                    pakFileList.SelectedIndex = index;
                    changingPakSelection = false;
                    await BrowsePakEntry(index);
                });
            }
        }

        /// <summary>
        /// Same write pattern as SaveRecentFiles: create the folder, write all lines, ignore
        /// errors.
        /// </summary>
        private void SaveRecentFolders()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RecentFolderFile));
                PasswordTextFile.WriteAllLines(RecentFolderFile, recentFolders);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Folder paths are made full and have trailing separators trimmed before the
        /// case-insensitive duplicate removal, so "D:\res\" and "D:\res" end up as one entry at the
        /// front.
        /// </summary>
        private void AddRecentFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            recentFolders.RemoveAll(delegate(string item) { return string.Equals(item, path, StringComparison.OrdinalIgnoreCase); });
            recentFolders.Insert(0, path);
            int maxHistory = (settingHistoryCount == null) ? 10 : (int)settingHistoryCount.Value;
            if (recentFolders.Count > maxHistory)
            {
                recentFolders.RemoveRange(maxHistory, recentFolders.Count - maxHistory);
            }
            SaveRecentFolders();
            RebuildRecentFolderMenu();
        }

        /// <summary>
        /// Removes the path regardless of case, then persists the list and rebuilds the menu.
        /// </summary>
        private void RemoveRecentFolder(string path)
        {
            recentFolders.RemoveAll(delegate(string item) { return string.Equals(item, path, StringComparison.OrdinalIgnoreCase); });
            SaveRecentFolders();
            RebuildRecentFolderMenu();
        }

        /// <summary>
        /// Each folder item asks before discarding and then opens the folder through
        /// OpenFolderPath. A separator and a clear command follow, and the clear command asks for
        /// confirmation before emptying the list. An empty history shows only a disabled
        /// placeholder, without the clear command.
        /// </summary>
        private void RebuildRecentFolderMenu()
        {
            if (folderButton == null)
            {
                return;
            }
            folderButton.DropDownItems.Clear();
            if (recentFolders.Count == 0)
            {
                folderButton.DropDownItems.Add("暂无历史打开记录").Enabled = false;
                return;
            }
            foreach (string folder in recentFolders)
            {
                string path = folder;
                folderButton.DropDownItems.Add(path, null, async delegate(object sender, EventArgs e)
                {
                    if (!ConfirmDiscard())
                    {
                        return;
                    }
                    await OpenFolderPath(path);
                });
            }
            folderButton.DropDownItems.Add(new ToolStripSeparator());
            folderButton.DropDownItems.Add("清除打开记录", null, delegate(object sender, EventArgs e)
            {
                if (MessageBox.Show(this, "确定清除文件夹打开记录吗？", "打开记录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                recentFolders.Clear();
                SaveRecentFolders();
                RebuildRecentFolderMenu();
            });
        }

        /// <summary>
        /// Rebuilds the category list from pakFiles. Each file is classified by ClassifyPak, and
        /// files with no category or with an unchecked category checkbox are left out. With
        /// auto-classify off, the list ends up empty. Each CategoryEntry holds indices into the
        /// current pakFiles, so this must run again whenever pakFiles changes.
        /// </summary>
        private void RefreshCategories()
        {
            categoryEntries.Clear();
            if (settingAutoClassify == null || settingAutoClassify.Checked)
            {
                for (int i = 0; i < pakFiles.Count; i++)
                {
                    string category = ClassifyPak(pakFiles[i].Path);
                    if (string.IsNullOrEmpty(category))
                    {
                        continue;
                    }
                    CheckBox setting;
                    // Categories that have no settings checkbox are always included.
                    if (categorySettingChecks.TryGetValue(category, out setting) && !setting.Checked)
                    {
                        continue;
                    }
                    CategoryEntry entry = null;
                    for (int j = 0; j < categoryEntries.Count; j++)
                    {
                        if (string.Equals(categoryEntries[j].Name, category, StringComparison.OrdinalIgnoreCase))
                        {
                            entry = categoryEntries[j];
                            break;
                        }
                    }
                    if (entry == null)
                    {
                        entry = new CategoryEntry { Name = category };
                        categoryEntries.Add(entry);
                    }
                    entry.PakIndices.Add(i);
                }
            }

            // Categories are sorted by position in ResourceCategoryOrder, and names absent from it
            // get -1 and sort first. Example: with order [A, B], categories B, X, A become X, A,
            // B.
            categoryEntries.Sort(delegate(CategoryEntry left, CategoryEntry right)
            {
                return Array.IndexOf(ResourceCategoryOrder, left.Name).CompareTo(Array.IndexOf(ResourceCategoryOrder, right.Name));
            });

            // The flag is raised while the list box is refilled and its selection restored through
            // FindActiveCategoryIndex.
            changingCategorySelection = true;
            categoryList.BeginUpdate();
            categoryList.Items.Clear();
            foreach (CategoryEntry item in categoryEntries)
            {
                categoryList.Items.Add(item);
            }
            categoryList.EndUpdate();
            categoryList.SelectedIndex = FindActiveCategoryIndex();
            changingCategorySelection = false;
            UpdateSourceTabsAndCategoryLayout();
        }

        /// <summary>
        /// Keeps sourceTabs in step with the groups. Tab 0 stays for the single-file group. Tab 1
        /// exists only while a folder group exists, and any tabs beyond it are removed. An empty
        /// RootFolder falls back to the entries' common root, and failing that, to a fixed
        /// "multiple folders" label. The selected tab follows activeSourceGroup.
        /// </summary>
        private void UpdateSourceTabsAndCategoryLayout()
        {
            string folderRoot = folderGroup == null ? null : folderGroup.RootFolder;
            if (folderGroup != null && string.IsNullOrEmpty(folderRoot) && folderGroup.Entries.Count > 0)
            {
                folderRoot = GetCommonRootFolder(folderGroup.Entries);
            }
            string folderTabName = null;
            if (folderGroup != null)
            {
                if (!string.IsNullOrEmpty(folderRoot))
                {
                    DirectoryInfo rootInfo = new DirectoryInfo(folderRoot);
                    // When DirectoryInfo gives an empty Name, the full root text is used as the
                    // tab label instead.
                    folderTabName = string.IsNullOrEmpty(rootInfo.Name) ? folderRoot : rootInfo.Name;
                }
                else
                {
                    folderTabName = "多个目录";
                }
            }

            // updatingSourceTabs is raised around the tab edits and the SelectedIndex assignment,
            // and layout is suspended while pages are added or removed.
            updatingSourceTabs = true;
            sourceTabs.SuspendLayout();
            if (!string.IsNullOrEmpty(folderTabName))
            {
                TabPage page;
                if (sourceTabs.TabPages.Count < 2)
                {
                    page = new TabPage();
                    sourceTabs.TabPages.Add(page);
                }
                else
                {
                    page = sourceTabs.TabPages[1];
                }
                while (sourceTabs.TabPages.Count > 2)
                {
                    sourceTabs.TabPages.RemoveAt(sourceTabs.TabPages.Count - 1);
                }
                page.Text = folderTabName;
                page.ToolTipText = string.IsNullOrEmpty(folderRoot) ? folderTabName : folderRoot;
                sourceTabs.SelectedIndex = activeSourceGroup == folderGroup ? 1 : 0;
            }
            else
            {
                while (sourceTabs.TabPages.Count > 1)
                {
                    sourceTabs.TabPages.RemoveAt(sourceTabs.TabPages.Count - 1);
                }
                sourceTabs.SelectedIndex = 0;
            }
            sourceTabs.ResumeLayout();
            updatingSourceTabs = false;
            // The tab strip is repainted after the changes, and ApplySourceTabView then applies
            // the view for the selected tab.
            sourceTabs.Invalidate();
            ApplySourceTabView();
        }
    }
}
