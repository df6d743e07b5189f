/*
 * Manages the editor's list of resource files: it sorts them into categories, finds a shared
 * project root folder, opens one file at a time, and saves or closes it. A double-click or a
 * category pick goes through ConfirmDiscard, then BrowsePakEntry, which finds or prompts for a
 * password. LoadPakEntry then opens the file on a worker thread with the opener for its extension
 * and swaps it into pak and activePakIndex. The changingPakSelection and changingCategorySelection
 * flags mute the selection handlers while code sets list selections itself. loadingPakEntry blocks
 * overlapping loads, and each pair of redraw flags keeps suspend and resume calls balanced.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Category mode needs all of these: the folder group is active, the second tab is selected,
    /// and both the file list and the category list are non-empty. Leaving category mode resets
    /// expandedCategoryIndex to -1, so currentPakFileList falls back to the main pakFileList.
    /// </summary>
    private void ApplySourceTabView()
    {
        bool categoryMode = ReferenceEquals(activeSourceGroup, folderGroup)
                            && sourceTabs.TabPages.Count > 1
                            && sourceTabs.SelectedIndex == 1
                            && pakFiles.Count > 0
                            && categoryEntries.Count > 0;
        categoryList.Visible = false;
        categoryAccordionPanel.Visible = categoryMode;
        if (!categoryMode) expandedCategoryIndex = -1;
        currentPakFileList = expandedCategoryIndex >= 0 ? categoryPakFileList : pakFileList;
        UpdateFileCategoryBounds();
        RebuildCategoryAccordion();
    }

    private string GetProjectRootFolder()
    {
        return GetCommonRootFolder(pakFiles);
    }

    /// <summary>
    /// Folds FindCommonAncestor over each entry's full directory. It returns null when there are no
    /// entries or when two folders share no ancestor, for example files on different drives.
    /// </summary>
    private static string GetCommonRootFolder(IList<PakFileEntry> entries)
    {
        if (entries == null || entries.Count == 0) return null;
        string commonFolder = Path.GetDirectoryName(Path.GetFullPath(entries[0].Path));
        for (int i = 1; i < entries.Count; i++)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(entries[i].Path));
            commonFolder = FindCommonAncestor(commonFolder, folder);
            if (string.IsNullOrEmpty(commonFolder)) return null;
        }
        // Climbs past container-named folders. For example, C:\Game\Data\a.pak and
        // C:\Game\Data\Hum\b.pak share C:\Game\Data, and "data" is a container, so the result is
        // C:\Game. The loop stops at the first other name or at the drive root.
        while (IsResourceContainerFolder(commonFolder))
        {
            DirectoryInfo parent = Directory.GetParent(commonFolder);
            if (parent == null) break;
            commonFolder = parent.FullName;
        }
        return commonFolder;
    }

    /// <summary>
    /// Walks left upward one parent at a time until it equals right or is a prefix of right. It
    /// returns null if either side is empty or the walk runs past the root.
    /// </summary>
    private static string FindCommonAncestor(string left, string right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return null;
        string leftRoot = TrimFolder(left);
        string rightRoot = TrimFolder(right);
        while (!string.IsNullOrEmpty(leftRoot))
        {
            // A separator is added after the trimmed prefix so C:\Game does not match C:\Games.
            // Example: left C:\A\B and right C:\A\C do not match; the parent C:\A is then a prefix
            // of C:\A\C followed by a separator, so C:\A is returned. For a root such as "C:\",
            // the trim and re-append yield "C:\" again.
            if (string.Equals(leftRoot, rightRoot, StringComparison.OrdinalIgnoreCase)
                || rightRoot.StartsWith(leftRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return leftRoot;
            DirectoryInfo parent = Directory.GetParent(leftRoot);
            if (parent == null) break;
            leftRoot = TrimFolder(parent.FullName);
        }
        return null;
    }

    // 去掉末尾分隔符，但驱动器根目录（"E:\"、"/"）保持原样：修剪后的 "E:" 表示该驱动器上的当前路径。
    private static string TrimFolder(string folder)
    {
        string full = Path.GetFullPath(folder);
        string root = Path.GetPathRoot(full);
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : root;
    }

    /// <summary>
    /// Only the last path segment is tested, after lowercasing. Any listed name marks a resource
    /// subfolder, which GetCommonRootFolder climbs out of.
    /// </summary>
    private static bool IsResourceContainerFolder(string folder)
    {
        string name = new DirectoryInfo(folder).Name.ToLowerInvariant();
        return string.Equals(name, "data", StringComparison.Ordinal)
               || string.Equals(name, "graphics", StringComparison.Ordinal)
               || string.Equals(name, "graphic", StringComparison.Ordinal)
               || string.Equals(name, "human", StringComparison.Ordinal)
               || string.Equals(name, "hum", StringComparison.Ordinal)
               || string.Equals(name, "weapon", StringComparison.Ordinal)
               || string.Equals(name, "weapons", StringComparison.Ordinal)
               || string.Equals(name, "wil", StringComparison.Ordinal)
               || string.Equals(name, "wzl", StringComparison.Ordinal)
               || string.Equals(name, "pak", StringComparison.Ordinal)
               || string.Equals(name, "resource", StringComparison.Ordinal)
               || string.Equals(name, "resources", StringComparison.Ordinal)
               || string.Equals(name, "patch", StringComparison.Ordinal)
                || string.Equals(name, "map", StringComparison.Ordinal)
                || string.Equals(name, "maps", StringComparison.Ordinal)
               || string.Equals(name, "补丁", StringComparison.Ordinal)
               || string.Equals(name, "素材", StringComparison.Ordinal)
               || string.Equals(name, "资源", StringComparison.Ordinal);
    }

    private void SetCurrentFolderDisplay(string folder)
    {
        // Null or blank input clears the text. Otherwise the path is made absolute and ends with
        // exactly one separator, and the tooltip carries the same text.
        string displayFolder = string.IsNullOrWhiteSpace(folder)
            ? string.Empty
            : Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        currentFolderText.Text = displayFolder;
        sourceToolTip.SetToolTip(currentFolderText, displayFolder);
    }

    /// <summary>
    /// The file name is lowercased and stripped of '-', '_' and spaces, then tested against the
    /// rules in order, and the first match wins. The order matters: "MagIcon-1.pak" becomes
    /// "magicon1", which matches the icon rule before the later "magic" prefix rule can claim it.
    /// If no name rule matches, the folder names decide, and null means uncategorized.
    /// </summary>
    private static string ClassifyPak(string path)
    {
        string name = (Path.GetFileNameWithoutExtension(path) ?? "")
            .ToLowerInvariant()
            .Replace("-", "")
            .Replace("_", "")
            .Replace(" ", "");

        if (name.StartsWith("smtiles") || name.StartsWith("smalltiles") || name.Contains("小号地砖")) return "小号地砖(SmTiles)";
        if (name.StartsWith("tiles") || name.StartsWith("bigtiles") || name.StartsWith("anitiles") || name.Contains("大号地砖")) return "大号地砖(Tiles)";
        if (name.StartsWith("objects") || name.StartsWith("object") || name.Contains("自定义地砖")) return "自定义地砖(Objects)";
        if (name.StartsWith("magicon") || name.Contains("skillicon") || name.Contains("技能图标")) return "技能图标(MagIcon)";
        if (name.StartsWith("dnitems") || name.StartsWith("stateitem") || name.StartsWith("items") || name.StartsWith("item") || name.Contains("道具")) return "游戏道具(Items)";
        if (name.StartsWith("npc")) return "NPC";
        if (name.StartsWith("mon") || name.Contains("怪物")) return "怪物(Mon)";
        if (name.StartsWith("weapon") || name.StartsWith("wep") || name.StartsWith("cboweapon") || name.StartsWith("cbowep") || name.Contains("武器")) return "武器外观(Weapon)";
        if (name.StartsWith("hum") || name.StartsWith("cbohum") || name.Contains("人物")) return "人物外观(Hum)";
        if (name.StartsWith("hair") || name.StartsWith("cbohair") || name.Contains("helmet") || name.Contains("头盔") || name.Contains("发型")) return "头盔发型(Hair)";
        if (name.StartsWith("horse") || name.StartsWith("mount") || name.Contains("坐骑")) return "坐骑(Horse)";
        if (name.StartsWith("mmap") || name.Contains("minimap") || name.Contains("小地图")) return "小地图(Mmap)";
        if (name.Contains("gamesource") || name.StartsWith("prguse") || name.StartsWith("newopui") || name.StartsWith("cui")
            || name.StartsWith("chrsel") || name.StartsWith("nselect") || name.StartsWith("helpbook")
            || name.Contains("interface") || name == "ui" || name.StartsWith("ui") || name == "icon" || name == "ico" || name.Contains("界面")) return "界面(UI)";
        if (name.StartsWith("magic") || name.StartsWith("spell") || name.StartsWith("effect") || name.StartsWith("cboeffect") || name.StartsWith("cbomagic")
            || name.StartsWith("petaleffect") || name.StartsWith("stateeffect") || name.StartsWith("wingeffect") || name.StartsWith("dragon")
            || name.StartsWith("deco") || name.StartsWith("dbsj") || name.Contains("技能")) return "技能(Magic)";

        string byDirectory = ClassifyByDirectory(path);
        if (!string.IsNullOrEmpty(byDirectory)) return byDirectory;

        return null;
    }

    /// <summary>
    /// Checks the parent folder and then each ancestor up to the root, and the nearest folder with
    /// an exactly matching name wins. Folder names get the same normalization as file names.
    /// GetFullPath can throw on a malformed path, which yields null.
    /// </summary>
    private static string ClassifyByDirectory(string path)
    {
        DirectoryInfo current;
        try { current = Directory.GetParent(Path.GetFullPath(path)); }
        catch { return null; }
        while (current != null)
        {
            string n = current.Name.ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            if (n == "human" || n == "hum" || n == "人物" || n == "人物外观") return "人物外观(Hum)";
            if (n == "weapon" || n == "weapons" || n == "武器" || n == "武器外观") return "武器外观(Weapon)";
            if (n == "mon" || n == "monster" || n == "monsters" || n == "怪物") return "怪物(Mon)";
            if (n == "npc") return "NPC";
            if (n == "items" || n == "item" || n == "道具") return "游戏道具(Items)";
            if (n == "ui" || n == "interface" || n == "界面") return "界面(UI)";
            if (n == "magic" || n == "effect" || n == "effects" || n == "技能") return "技能(Magic)";
            if (n == "hair" || n == "头盔" || n == "发型") return "头盔发型(Hair)";
            if (n == "horse" || n == "mount" || n == "坐骑") return "坐骑(Horse)";
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Returns the first category whose PakIndices holds the open file. It returns -1 when no file
    /// is open or the file is in no category.
    /// </summary>
    private int FindActiveCategoryIndex()
    {
        if (activePakIndex < 0) return -1;
        for (int i = 0; i < categoryEntries.Count; i++)
        {
            if (categoryEntries[i].PakIndices.Contains(activePakIndex)) return i;
        }
        return -1;
    }

    private void SelectActiveCategory()
    {
        // The flag makes OnCategorySelected ignore this programmatic change. Without it, the
        // handler could switch files or prompt again.
        changingCategorySelection = true;
        categoryList.SelectedIndex = FindActiveCategoryIndex();
        changingCategorySelection = false;
        // Clears the category sublist's selection if the active file is not in it.
        SelectPakIndexInList(categoryPakFileList, activePakIndex);
    }

    /// <summary>
    /// Maps the selected row back to a pakFiles index by reference through IndexOf. This works for
    /// the category sublist, whose rows are not in pakFiles order. It returns -1 for no selection,
    /// a non-PakFileEntry row, or an entry that is not in pakFiles.
    /// </summary>
    private int GetSelectedPakIndex(ListBox list)
    {
        if (list == null) list = currentPakFileList ?? pakFileList;
        int listIndex = list.SelectedIndex;
        if (listIndex < 0 || listIndex >= list.Items.Count) return -1;
        PakFileEntry item = list.Items[listIndex] as PakFileEntry;
        if (item != null) return pakFiles.IndexOf(item);
        return -1;
    }

    private void SelectPakIndexInList(ListBox list, int pakIndex)
    {
        if (list == null) return;
        int listIndex = -1;
        // An out-of-range index, or an entry that the list does not show, leaves listIndex at -1,
        // which clears that list's selection.
        if (pakIndex >= 0 && pakIndex < pakFiles.Count)
        {
            listIndex = list.Items.IndexOf(pakFiles[pakIndex]);
        }
        list.SelectedIndex = listIndex;
    }

    private void SelectPakIndexInLists(int pakIndex)
    {
        SelectPakIndexInList(pakFileList, pakIndex);
        SelectPakIndexInList(categoryPakFileList, pakIndex);
    }

    private async void OnCategorySelected(object sender, EventArgs e)
    {
        if (changingCategorySelection) return;
        int selectedIndex = categoryList.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= categoryEntries.Count) return;

        CategoryEntry category = categoryEntries[selectedIndex];
        if (category.PakIndices.Count == 0) return;
        // Keeps the open file if it belongs to the chosen category, otherwise takes the category's
        // first file. The status line is updated first, so choosing the current file's category
        // only reports the count.
        int nextPakIndex = category.PakIndices.Contains(activePakIndex) ? activePakIndex : category.PakIndices[0];
        SetStatus(string.Format("当前分类：{0}（{1} 个 PAK）", category.Name, category.PakIndices.Count));

        if (nextPakIndex == activePakIndex) return;
        if (!ConfirmDiscard())
        {
            // If the user keeps unsaved edits, the category selection snaps back to the open
            // file's category.
            SelectActiveCategory();
            return;
        }
        changingPakSelection = true;
        // Setting the main list's SelectedIndex straight from a pakFiles index relies on that
        // list's rows being in pakFiles order, which ClosePak also relies on. The flag stops
        // OnPakFileSelected from overwriting the status.
        pakFileList.SelectedIndex = nextPakIndex;
        changingPakSelection = false;
        await BrowsePakEntry(nextPakIndex);
    }

    private void OnPakFileSelected(object sender, EventArgs e)
    {
        // A single click only records which list is current and shows the path; opening needs a
        // double-click.
        if (changingPakSelection) return;
        ListBox sourceList = sender as ListBox;
        if (sourceList != null) currentPakFileList = sourceList;
        int index = GetSelectedPakIndex(sourceList);
        if (index < 0 || index >= pakFiles.Count) return;
        SetStatus("已选择 " + pakFiles[index].Path + "；双击开始编辑。 ");
    }

    private void CopySelectedPakPassword(object sender, EventArgs e)
    {
        int index = GetSelectedPakIndex(currentPakFileList);
        if (index < 0 || index >= pakFiles.Count) return;
        string password = pakFiles[index].Password;
        // Uses the password stored on the entry, then the password library. If neither has one, an
        // empty string is used.
        if (string.IsNullOrEmpty(password)) password = LookupPakPassword(pakFiles[index].Path) ?? string.Empty;
        try
        {
            Clipboard.SetText(password);
            SetStatus("密码已复制到剪贴板。 ");
        }
        catch (Exception error)
        {
            BugLog.Write(error, "复制补丁密码");
            MessageBox.Show(this, error.Message, "复制密码失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSelectedPakLocation(object sender, EventArgs e)
    {
        int index = GetSelectedPakIndex(currentPakFileList);
        if (index < 0 || index >= pakFiles.Count) return;
        string path = pakFiles[index].Path;
        // The path is quoted so the selection argument survives spaces in folder names.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch (Exception error)
        {
            BugLog.Write(error, "打开补丁所在位置");
            MessageBox.Show(this, error.Message, "打开文件位置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async void OnPakFileDoubleClick(object sender, EventArgs e)
    {
        ListBox sourceList = sender as ListBox;
        if (sourceList != null) currentPakFileList = sourceList;
        int index = GetSelectedPakIndex(sourceList);
        if (index < 0 || index >= pakFiles.Count) return;
        // Double-clicking the file that is already open jumps to its first image instead of
        // reloading it.
        if (index == activePakIndex)
        {
            if (pak != null && pak.Images.Count > 0) SelectIndex(0);
            return;
        }
        if (!ConfirmDiscard()) return;
        await BrowsePakEntry(index);
    }

    /// <summary>
    /// Only .pak, .jpk, .pdb and .rom go through the password steps; .wil and .wzl open directly. A
    /// password prompted here is saved to the library only after LoadPakEntry reports success.
    /// </summary>
    private async Task BrowsePakEntry(int index)
    {
        if (index < 0 || index >= pakFiles.Count) return;
        PakFileEntry entry = pakFiles[index];
        string extension = Path.GetExtension(entry.Path).ToLowerInvariant();
        bool pakContainer = extension == ".pak" || extension == ".jpk" || extension == ".pdb" || extension == ".rom";
        // A library lookup is tried only while the entry has no password and has not been marked
        // rejected. After a rejection it is skipped, so the user is asked instead.
        if (pakContainer && entry.Password == null && !entry.PasswordRejected)
            entry.Password = LookupPakPassword(entry.Path);
        if (pakContainer && NeedsPasswordPrompt(entry))
        {
            // The default offered in the dialog depends on the format, and for .pak it is derived
            // from the file path.
            string suggestedPassword = extension == ".jpk" ? JpkArchive.SuggestedPassword :
                extension == ".pdb" ? HgePdb.SuggestedPassword :
                extension == ".rom" ? GohRom.SuggestedPassword : Etmir2Pak.SuggestedPassword(entry.Path);
            using (PasswordDialog dialog = new PasswordDialog("请输入文件密码", suggestedPassword))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // On cancel, both lists are reselected to the file that is still open, with
                    // the handler muted.
                    changingPakSelection = true;
                    SelectPakIndexInLists(activePakIndex);
                    changingPakSelection = false;
                    return;
                }
                entry.Password = dialog.Password;
                entry.PasswordFromPrompt = true;
                entry.PasswordRejected = false;
                entry.OpenFailed = false;
            }
        }
        // The && short-circuits, so a failed load never stores the prompted password.
        if (await LoadPakEntry(index) && entry.PasswordFromPrompt)
        {
            SavePakPasswordToLibrary(entry.Path, entry.Password);
            entry.PasswordFromPrompt = false;
            SetStatus(string.Format("已打开 {0}；正确密码已保存到密码管理。", Path.GetFileName(entry.Path)));
        }
    }

    private async Task<bool> LoadPakEntry(int index)
    {
        // Returns false without touching the UI when the index is invalid or a load is already
        // awaiting. The finally block only covers calls that get past this guard.
        if (index < 0 || index >= pakFiles.Count || loadingPakEntry) return false;
        PakFileEntry entry = pakFiles[index];
        loadingPakEntry = true;
        try
        {
            Cursor = Cursors.WaitCursor;
            SetLoadingControlsRedraw(false);
            SetToolbarsEnabled(false);
            pakFileList.Enabled = false;
            categoryPakFileList.Enabled = false;
            // The current container is disposed before the new one is read, with its views frozen
            // so the old image stays on screen until the new one is ready.
            if (pak != null)
            {
                SetResourceViewRedraw(false);
                DisposeCurrentPak();
            }
            SetStatus("正在后台多线程读取：" + entry.Path);
            string extension = Path.GetExtension(entry.Path).ToLowerInvariant();
            string resolvedPassword = entry.Password;
            // The lambda runs on the thread pool and writes resolvedPassword. That value is read
            // only after the await, once the open has finished. For .wil and .wzl it keeps
            // entry.Password.
            Etmir2Pak loaded = await Task.Run(() =>
            {
                if (extension == ".wil") return LegacyWil.Open(entry.Path);
                if (extension == ".wzl") return LegacyWzl.Open(entry.Path);
                string usedPassword;
                Etmir2Pak container = extension == ".jpk" ? OpenNativeJpk(entry.Path, entry.Password, out usedPassword) :
                    extension == ".pdb" ? OpenPdbWithPassword(entry.Path, entry.Password, out usedPassword) :
                    extension == ".rom" ? OpenRomWithPassword(entry.Path, entry.Password, out usedPassword) :
                    OpenPakWithFallback(entry.Path, entry.Password, out usedPassword);
                resolvedPassword = usedPassword;
                return container;
            });
            if (extension == ".pak" || extension == ".jpk" || extension == ".pdb" || extension == ".rom")
            {
                // The openers swap in a suggested password when entry.Password is null. When the
                // password actually used differs, it is stored on the entry and remembered for the
                // session rather than saved to the library, and PasswordFromPrompt is cleared.
                if (!string.Equals(entry.Password, resolvedPassword, StringComparison.Ordinal))
                {
                    entry.Password = resolvedPassword;
                    entry.PasswordFromPrompt = false;
                    RememberPakPasswordForSession(entry.Path, resolvedPassword);
                }
            }
            entry.OpenFailed = false;
            entry.PasswordRejected = false;
            AddRecentFile(entry.Path);
            pak = loaded;
            currentPath = entry.Path;
            currentResourceFormat = extension == ".wil" ? "WIL" : extension == ".wzl" ? "WZL" : extension == ".jpk" ? "JPK" : extension == ".pdb" ? "PDB" : extension == ".rom" ? "ROM" : "PAK";
            activePakIndex = index;
            if (activeSourceGroup != null) activeSourceGroup.LastActiveIndex = index;
            SetCurrentFolderDisplay(Path.GetDirectoryName(entry.Path));
            // Both lists are resynced under the flag so that reselecting the row does not re-enter
            // the selection handler.
            changingPakSelection = true;
            SelectPakIndexInLists(index);
            changingPakSelection = false;
            SelectActiveCategory();
            RefreshThumbnails();
            if (pak.Images.Count > 0) SelectIndex(0);
            SetStatus(string.Format("已打开 {0}，共 {1} 项。", Path.GetFileName(entry.Path), pak.Images.Count));
            pakFileList.Invalidate();
            categoryPakFileList.Invalidate();
            return true;
        }
        catch (Exception error)
        {
            BugLog.Write(error, "打开资源文件：" + entry.Path);
            string extension = Path.GetExtension(entry.Path).ToLowerInvariant();
            // A failure counts as password-related only for container formats, and only when
            // IsPasswordFailure finds a password word in the error chain. Each opener's wrapped
            // message contains "密码", so any failure from those openers counts.
            bool passwordRelated = (extension == ".pak" || extension == ".jpk" || extension == ".pdb" || extension == ".rom") && IsPasswordFailure(error);
            changingPakSelection = true;
            // The failed row stays selected, so double-clicking it again retries and, for a
            // password failure, prompts.
            SelectPakIndexInLists(index);
            changingPakSelection = false;
            entry.OpenFailed = true;
            if (passwordRelated) MarkPasswordRejectedForRetry(entry);
            pakFileList.Invalidate();
            categoryPakFileList.Invalidate();
            SetStatus(passwordRelated ? "密码错误；请再次双击左侧文件重新输入密码。" : "打开失败，可在左侧重新选择文件。 ");
            MessageBox.Show(this, entry.Path + Environment.NewLine + (passwordRelated ? "密码不正确，请再次双击该文件重新输入。" : error.Message), passwordRelated ? "密码错误" : "打开失败", MessageBoxButtons.OK, passwordRelated ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            loadingPakEntry = false;
            Cursor = Cursors.Default;
            SetToolbarsEnabled(true);
            pakFileList.Enabled = true;
            categoryPakFileList.Enabled = true;
            SetLoadingControlsRedraw(true);
            SetResourceViewRedraw(true);
        }
    }

    /// <summary>
    /// Freezes or resumes painting for the file-list side of the window: the redraw message with 0
    /// stops painting and with 1 resumes it. The flag makes repeated disables no-ops and makes an
    /// enable without a prior disable a no-op. Controls without a window handle are skipped.
    /// </summary>
    private void SetLoadingControlsRedraw(bool enabled)
    {
        Control[] controls = new Control[] { toolbar, leftToolbar, personalBar, sourceTabs, currentFolderText,
            pakFileList, categoryPakFileList, categoryAccordionPanel };
        if (!enabled)
        {
            if (loadingControlsRedrawSuspended) return;
            loadingControlsRedrawSuspended = true;
            foreach (Control control in controls)
                if (control.IsHandleCreated) SendMessage(control.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        if (!loadingControlsRedrawSuspended) return;
        loadingControlsRedrawSuspended = false;
        foreach (Control control in controls)
        {
            if (control.IsHandleCreated) SendMessage(control.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
            // Painting was off while items changed, so each control and its children are
            // invalidated to repaint everything at once.
            control.Invalidate(true);
        }
    }

    private void SetResourceViewRedraw(bool enabled)
    {
        // Keep the previous image visible during switching. Drawing begins only
        // after the replacement container and its file list are fully ready.
        if (!enabled)
        {
            if (resourceViewRedrawSuspended) return;
            resourceViewRedrawSuspended = true;
            if (preview.IsHandleCreated) SendMessage(preview.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            if (thumbnails.IsHandleCreated) SendMessage(thumbnails.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            if (quickJumpStrip.IsHandleCreated) SendMessage(quickJumpStrip.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        if (!resourceViewRedrawSuspended) return;
        resourceViewRedrawSuspended = false;
        if (preview.IsHandleCreated) SendMessage(preview.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
        if (thumbnails.IsHandleCreated) SendMessage(thumbnails.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
        if (quickJumpStrip.IsHandleCreated) SendMessage(quickJumpStrip.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
        preview.Invalidate(true);
        thumbnails.Invalidate(true);
        quickJumpStrip.Invalidate(true);
        // Update forces the pending paint right away instead of waiting for the message loop, so
        // the new container appears as soon as loading ends.
        preview.Update();
        thumbnails.Update();
        quickJumpStrip.Update();
    }


    internal static Etmir2Pak OpenPakWithFallback(string path, string preferredPassword, out string usedPassword)
    {
        // A null preferred password falls back to one derived from the path. On success,
        // usedPassword reports the password that worked.
        string password = preferredPassword ?? Etmir2Pak.SuggestedPassword(path);
        try
        {
            Etmir2Pak opened = Etmir2Pak.Open(path, password);
            usedPassword = password;
            return opened;
        }
        catch (Exception error)
        {
            // The out parameter must be assigned before throwing. The original error is kept as
            // the inner exception.
            usedPassword = preferredPassword;
            throw new InvalidDataException("密码不正确，或此 PAK 使用了尚未识别的 JalveLin 加密变体。 ", error);
        }
    }

    private static bool IsPasswordFailure(Exception exception)
    {
        // Walks the whole inner-exception chain, so a wrapped decryption error still counts. The
        // check is a case-insensitive substring match.
        for (Exception current = exception; current != null; current = current.InnerException)
        {
            string message = current.Message ?? string.Empty;
            if (message.IndexOf("密码", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("decrypt", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }
    internal static Etmir2Pak OpenNativeJpk(string path, string preferredPassword, out string usedPassword)
    {
        string password = preferredPassword ?? JpkArchive.SuggestedPassword;
        try
        {
            Etmir2Pak opened = JpkArchive.Open(path, password);
            usedPassword = password;
            return opened;
        }
        catch (Exception error)
        {
            usedPassword = preferredPassword;
            throw new InvalidDataException("JPK 密码不正确，或文件结构无效。 ", error);
        }
    }

    internal static Etmir2Pak OpenPdbWithPassword(string path, string preferredPassword, out string usedPassword)
    {
        string password = preferredPassword ?? HgePdb.SuggestedPassword;
        try
        {
            Etmir2Pak opened = HgePdb.Open(path, password);
            usedPassword = password;
            return opened;
        }
        catch (Exception error)
        {
            usedPassword = preferredPassword;
            throw new InvalidDataException("HGE PDB 密码不正确，或 PDB/PDX 配对结构无效。 ", error);
        }
    }

    internal static Etmir2Pak OpenRomWithPassword(string path, string preferredPassword, out string usedPassword)
    {
        string password = preferredPassword ?? GohRom.SuggestedPassword;
        try
        {
            Etmir2Pak opened = GohRom.Open(path, password);
            usedPassword = password;
            return opened;
        }
        catch (Exception error)
        {
            usedPassword = preferredPassword;
            throw new InvalidDataException("GOH ROM 密码不正确，或 ROM 结构无效。 ", error);
        }
    }

    /// <summary>
    /// Closing removes the file from the list entirely, not only from the editor. The main list's
    /// rows are removed by the same index as pakFiles, so the two must stay parallel.
    /// </summary>
    private async void ClosePak()
    {
        if (pak == null) return;
        if (!ConfirmDiscard()) return;
        int closedIndex = activePakIndex;
        DisposeCurrentPak();
        if (closedIndex >= 0 && closedIndex < pakFiles.Count)
        {
            changingPakSelection = true;
            pakFiles.RemoveAt(closedIndex);
            pakFileList.Items.RemoveAt(closedIndex);
            // The next file is the one that slid into the closed slot, or the new last file. For
            // example, closing index 3 of four files leaves three, and Math.Min(3, 2) opens index
            // 2.
            int nextOpen = pakFiles.Count == 0 ? -1 : Math.Min(closedIndex, pakFiles.Count - 1);
            if (activeSourceGroup != null) activeSourceGroup.LastActiveIndex = nextOpen;
            SelectPakIndexInLists(nextOpen);
            changingPakSelection = false;
            RefreshCategories();
            if (nextOpen >= 0)
            {
                await BrowsePakEntry(nextOpen);
                return;
            }
        }
        // Reached only when no other file is opened, including when the closed index was outside
        // pakFiles.
        SetStatus("文件已关闭。 ");
    }

    private void Save(bool saveAs)
    {
        if (pak == null) return;
        string target = currentPath;
        string format = NormalizeResourceFormat(currentResourceFormat);
        // The extension is forced to match the current format. For example, format JPK with a
        // chosen name "a.pak" becomes "a.jpk".
        string expectedExtension = "." + format.ToLowerInvariant();
        if (saveAs || string.IsNullOrEmpty(target))
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = SaveFilterForResourceFormat(format);
                dialog.DefaultExt = format.ToLowerInvariant();
                dialog.AddExtension = true;
                dialog.Title = "保存资源文件";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                target = dialog.FileName;
                if (!string.Equals(Path.GetExtension(target), expectedExtension, StringComparison.OrdinalIgnoreCase))
                    target = Path.ChangeExtension(target, expectedExtension);
            }
        }

        try
        {
            Cursor = Cursors.WaitCursor;
            // Each format has its own writer. Only PDB and JPK are given the container's password,
            // and PAK, the default, writes itself through pak.Save.
            if (format == "PDB") HgePdb.Save(pak, target, pak.Password);
            else if (format == "WIL") LegacyWil.Save(pak, target);
            else if (format == "WZL") LegacyWzl.Save(pak, target);
            else if (format == "JPK") JpkArchive.Save(pak, target, pak.Password);
            else if (format == "ROM") GohRom.Save(pak, target);
            else pak.Save(target);
            currentResourceFormat = format;
            currentPath = target;
            // changed is cleared only on success. AutoSaveCurrent reads it afterwards to tell
            // whether the save worked.
            changed = false;
            SetCurrentFolderDisplay(Path.GetDirectoryName(target));
            if (activePakIndex >= 0 && activePakIndex < pakFiles.Count)
            {
                pakFiles[activePakIndex].Path = target;
                // Reassigning the same entry to its row makes the list re-read its display text.
                // Categories are rebuilt because the new name can change the category.
                pakFileList.Items[activePakIndex] = pakFiles[activePakIndex];
                RefreshCategories();
            }
            SetStatus("已保存：" + target);
        }
        catch (Exception error)
        {
            BugLog.Write(error, "保存资源文件：" + target);
            MessageBox.Show(this, error.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private static string NormalizeResourceFormat(string format)
    {
        // Null becomes PAK, and the input is trimmed and uppercased, so " wzl " yields WZL. Any
        // unknown value also yields PAK.
        string value = (format ?? "PAK").Trim().ToUpperInvariant();
        return value == "WIL" || value == "WZL" || value == "JPK" || value == "PDB" || value == "ROM" ? value : "PAK";
    }

    private static string SaveFilterForResourceFormat(string format)
    {
        switch (NormalizeResourceFormat(format))
        {
            case "WIL": return "WIL 资源文件 (*.wil)|*.wil";
            case "WZL": return "WZL 资源文件 (*.wzl)|*.wzl";
            case "JPK": return "996/XUW - JPK资源文件 (*.jpk)|*.jpk";
            case "PDB": return "HGE - PDB资源文件 (*.pdb)|*.pdb";
            case "ROM": return "GOH - ROM资源文件 (*.rom)|*.rom";
            default: return "JalveLin（GM GOM兼容）- PAK文件 (*.pak)|*.pak";
        }
    }
    /// <summary>
    /// Returns true when there is nothing to save. Save(false) shows no dialog here because
    /// currentPath is set. A false result means the save failed and the caller should stop its
    /// operation.
    /// </summary>
    private bool AutoSaveCurrent(string operation)
    {
        if (!changed || pak == null || string.IsNullOrEmpty(currentPath)) return true;
        Save(false);
        if (changed) return false;
        SetStatus(operation + "，已自动保存。 ");
        return true;
    }

    /// <summary>
    /// Guard for commands that need an open container; it shows a hint and returns false when none
    /// is open.
    /// </summary>
    private bool RequirePak()
    {
        if (pak != null) return true;
        MessageBox.Show(this, "请先打开补丁文件，或者使用“新建”创建资源文件。", "JalveLin", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }
}
