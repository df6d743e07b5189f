/*
 * Draws and handles the editor's file panel: the source tabs, the category accordion and the
 * archive file list, and builds the strip of preview display options. Tab 0 holds the single-file
 * source group and tab 1, when present, the folder group. Selecting a tab, or clicking tab 1's
 * close glyph, goes through confirmation and then ActivateSourceGroup. UpdateFileCategoryBounds
 * picks whether the plain list, the accordion or both are visible. RebuildCategoryAccordion
 * recreates the header buttons but reuses the single categoryPakFileList, so it depends on
 * expandedCategoryIndex, activePakIndex and the guard flags shared with the other handlers.
 */
using Jalvelin.Pak;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Jalvelin.Editor;

internal sealed partial class MainForm
{
    /// <summary>
    /// Owner-draw handler for the source tabs: the selected tab is filled with the Hover colour and
    /// the others with Section, each gets a one-pixel border, and its caption is drawn in the
    /// theme's text colour.
    /// </summary>
    private void DrawSourceTab(object? sender, DrawItemEventArgs e)
    {
        // DrawItem can arrive with an index outside the tab range, such as -1, so such calls are
        // ignored before TabPages is indexed.
        if (e.Index < 0 || e.Index >= sourceTabs.TabPages.Count)
            return;

        using (SolidBrush background = new(e.Index == sourceTabs.SelectedIndex
            ? currentTheme.Hover
            : currentTheme.Section))
            e.Graphics.FillRectangle(background, e.Bounds);

        using (Pen border = new(currentTheme.Border))
            e.Graphics.DrawRectangle(border, e.Bounds.Left, e.Bounds.Top, e.Bounds.Width - 1, e.Bounds.Height - 1);

        Rectangle textBounds = e.Bounds;
        TextFormatFlags flags = TextFormatFlags.HorizontalCenter;
        // Tabs after the first are left-aligned and narrowed to leave room for the close glyph;
        // for a 100 px tab at X=0 the text spans 7..80 and the glyph occupies 81..98.
        if (e.Index > 0)
        {
            textBounds.X += 7;
            textBounds.Width -= 27;
            flags = TextFormatFlags.Default;
        }

        TextRenderer.DrawText(e.Graphics, sourceTabs.TabPages[e.Index].Text, Font,
            textBounds, currentTheme.Text,
            flags | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        if (e.Index > 0)
        {
            // The glyph is drawn on every tab past index 0, but OnSourceTabMouseDown only
            // hit-tests tab 1.
            Rectangle closeBounds = GetSourceTabCloseBounds(e.Index);
            TextRenderer.DrawText(e.Graphics, "×", Font, closeBounds, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Shared by drawing and hit-testing so that the glyph and its clickable area stay identical:
    /// 17 px wide, ending 2 px inside the tab's right edge, at least 16 px tall.
    /// </summary>
    private Rectangle GetSourceTabCloseBounds(int index)
    {
        Rectangle tabBounds = sourceTabs.GetTabRect(index);
        return new Rectangle(tabBounds.Right - 19, tabBounds.Top + 2, 17, Math.Max(16, tabBounds.Height - 4));
    }

    /// <summary>
    /// Reacts only to a press inside tab 1's close glyph, and only when that tab exists; any other
    /// click falls through to normal tab selection.
    /// </summary>
    private async void OnSourceTabMouseDown(object? sender, MouseEventArgs e)
    {
        if (sourceTabs.TabPages.Count < 2 || !GetSourceTabCloseBounds(1).Contains(e.Location))
            return;

        // The label shown in the prompt comes from the tab's tooltip text, or from its caption
        // when the tooltip is blank.
        string folder = sourceTabs.TabPages[1].ToolTipText;
        if (string.IsNullOrWhiteSpace(folder))
            folder = sourceTabs.TabPages[1].Text;
        // The changed flag is only counted against the folder when the folder group is the active
        // one; closing an inactive folder group asks a plain question.
        bool hasUnsavedChanges = ReferenceEquals(activeSourceGroup, folderGroup) && changed;

        DialogResult result = MessageBox.Show(this,
            BuildCloseFolderConfirmationText(folder, hasUnsavedChanges),
            "确认", MessageBoxButtons.OKCancel,
            hasUnsavedChanges ? MessageBoxIcon.Warning : MessageBoxIcon.Question);

        if (result != DialogResult.OK)
            return;

        // When the folder group is active, its open archive is released and the single-file group
        // is activated in its place, so the editor is never left pointing at the dropped group.
        if (ReferenceEquals(activeSourceGroup, folderGroup))
        {
            if (folderGroup != null)
                folderGroup.LastActiveIndex = activePakIndex;
            DisposeCurrentPak();
            folderGroup = null;
            await ActivateSourceGroup(singleFileGroup, true);
        }
        else
        {
            // An inactive folder group owns no open archive here, so dropping the reference and
            // refreshing the tabs is enough.
            folderGroup = null;
            UpdateSourceTabsAndCategoryLayout();
        }
        // Posted through RunOnUiThread because it runs after an await.
        RunOnUiThread(() => SetStatus("文件夹资源组已关闭，单个文件组仍然保留。"));
    }

    /// <summary>
    /// Switches the active source group to match the tab the user picked, asking about unsaved
    /// changes first.
    /// </summary>
    private async void OnSourceTabSelected(object? sender,
        EventArgs e)
    {
        // These flags are raised while code itself changes SelectedIndex or a group switch is in
        // progress, which keeps this handler from re-entering.
        if (updatingSourceTabs || switchingSourceGroup)
            return;

        // Index 1 maps to the folder group; every other index maps to the single-file group.
        SourceGroup? target = sourceTabs.SelectedIndex == 1 ? folderGroup : singleFileGroup;
        // A missing folder group, or a reselect of the active group, only needs the view
        // refreshed.
        if (target == null || ReferenceEquals(target, activeSourceGroup))
        {
            ApplySourceTabView();
            return;
        }

        // If the user keeps their changes, the tab selection is put back on the active group under
        // updatingSourceTabs, so the reset does not fire this handler again.
        if (!ConfirmDiscard())
        {
            updatingSourceTabs = true;
            sourceTabs.SelectedIndex = ReferenceEquals(activeSourceGroup, folderGroup) ? 1 : 0;
            updatingSourceTabs = false;
            return;
        }

        await ActivateSourceGroup(target, true);
        RunOnUiThread(() => SetStatus(target.IsFolder
            ? "已切换到文件夹资源组，可继续查看和编辑。"
            : "已切换到单个文件资源组，可继续查看和编辑。"));
    }

    /// <summary>
    /// A blank folder name is replaced by a placeholder; when there are unsaved changes, a warning
    /// line and CRLF are put in front of the question.
    /// </summary>
    private static string BuildCloseFolderConfirmationText(string folder, bool hasUnsavedChanges)
    {
        const string confirmation = "是否确认关闭文件夹 ";
        string folderName = string.IsNullOrWhiteSpace(folder) ? "当前文件夹" : folder;
        string suffix = "？";

        if (!hasUnsavedChanges)
            return confirmation + folderName + suffix;

        return "当前补丁存在尚未保存的修改。\r\n" + confirmation + folderName + suffix;
    }

    /// <summary>
    /// Owner-draw handler for a list of category names: selected rows use Hover, others Surface,
    /// and the text is inset 7 px and ellipsised.
    /// </summary>
    private void DrawCategoryItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= categoryEntries.Count)
            return;

        using (SolidBrush background = new(e.State.HasFlag(DrawItemState.Selected)
            ? currentTheme.Hover
            : currentTheme.Surface))
            e.Graphics.FillRectangle(background, e.Bounds);

        e.Graphics.DrawRectangle(SystemPens.ControlDark, e.Bounds.Left, e.Bounds.Top,
            e.Bounds.Width - 1, e.Bounds.Height - 1);
        TextRenderer.DrawText(e.Graphics, categoryEntries[e.Index].Name, Font,
            new Rectangle(e.Bounds.Left + 7, e.Bounds.Top, e.Bounds.Width - 10, e.Bounds.Height),
            currentTheme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Tears down and recreates the accordion: one 25 px header button per category, with the
    /// shared file list placed below the expanded header. Returns at once if the panel is gone or a
    /// rebuild is already running.
    /// </summary>
    private void RebuildCategoryAccordion()
    {
        if (categoryAccordionPanel == null || categoryAccordionPanel.IsDisposed ||
            rebuildingCategoryAccordion)
            return;

        rebuildingCategoryAccordion = true;
        categoryAccordionPanel.SuspendLayout();
        try
        {
            // Walks backwards because RemoveAt shifts later indices; the shared file list is
            // detached but not disposed, because it is added back below.
            for (int i = categoryAccordionPanel.Controls.Count - 1; i >= 0; i--)
            {
                Control child = categoryAccordionPanel.Controls[i];
                categoryAccordionPanel.Controls.RemoveAt(i);
                if (child != categoryPakFileList)
                    child.Dispose();
            }

            // A category list that has shrunk can leave the expanded index past the end, so it is
            // reset to collapsed.
            if (expandedCategoryIndex >= categoryEntries.Count)
                expandedCategoryIndex = -1;

            // The scrollbar width is reserved so that children do not sit under a vertical
            // scrollbar; the width never goes below 120.
            int fullWidth = Math.Max(120,
                categoryAccordionPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            int y = 0;
            for (int i = 0; i < categoryEntries.Count; i++)
            {
                // A for-loop variable is shared by all iterations, so the click lambda captures
                // this per-iteration copy instead of i.
                int categoryIndex = i;
                Button header = new()
                {
                    Text = categoryEntries[i].Name,
                    AccessibleName = categoryEntries[i].Name + "资源分类",
                    TextAlign = ContentAlignment.MiddleLeft,
                    Left = 0,
                    Top = y,
                    Width = fullWidth,
                    Height = 25,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = i == expandedCategoryIndex ? currentTheme.Hover : currentTheme.Section,
                    ForeColor = currentTheme.Text,
                    TabStop = false,
                };
                header.FlatAppearance.BorderColor = currentTheme.Border;
                header.FlatAppearance.MouseOverBackColor = currentTheme.Hover;
                header.Click += (_, _) => ToggleCategoryAccordion(categoryIndex);
                categoryAccordionPanel.Controls.Add(header);
                y += header.Height;

                // Only the expanded category gets the file list, inserted directly under its
                // header, which pushes the later headers down by the list's height.
                if (i != expandedCategoryIndex)
                    continue;

                categoryPakFileList.BeginUpdate();
                categoryPakFileList.Items.Clear();
                // PakIndices are positions in pakFiles, so the list holds the same PakFileEntry
                // objects as the main list.
                foreach (int index in categoryEntries[i].PakIndices)
                    categoryPakFileList.Items.Add(pakFiles[index]);
                categoryPakFileList.EndUpdate();

                // Space for the list, at least 150; with a 400 px panel and 5 categories it is 400
                // - 125 + 25 = 300.
                int availableListHeight = Math.Max(150,
                    categoryAccordionPanel.ClientSize.Height - (categoryEntries.Count * 25) + 25);
                // The list fits its items plus 4 px, with a floor of 23 and a cap at the available
                // height; 10 items at 20 px give min(204, 300) = 204.
                int listHeight = Math.Min(
                    Math.Max(23, categoryPakFileList.Items.Count * categoryPakFileList.ItemHeight + 4),
                    availableListHeight);
                // Docking is cleared first because a docked control ignores explicit bounds.
                categoryPakFileList.Dock = DockStyle.None;
                categoryPakFileList.SetBounds(0, y, fullWidth, listHeight);
                categoryAccordionPanel.Controls.Add(categoryPakFileList);
                y += listHeight;
                // The freshly filled list re-selects the archive being edited, if it is in this
                // category.
                SelectPakIndexInList(categoryPakFileList, activePakIndex);
            }

            // The total stacked height becomes the scroll extent, so the panel can scroll when
            // headers and list overflow it.
            categoryAccordionPanel.AutoScrollMinSize = new Size(0, y);
        }
        finally
        {
            // Layout resumes and the guard is cleared in finally, so an exception cannot leave
            // later rebuilds blocked.
            categoryAccordionPanel.ResumeLayout(true);
            rebuildingCategoryAccordion = false;
        }
    }

    /// <summary>
    /// Clicking the expanded header collapses it to -1; clicking any other header expands that one.
    /// currentPakFileList then follows whichever list is visible.
    /// </summary>
    private void ToggleCategoryAccordion(int categoryIndex)
    {
        expandedCategoryIndex = expandedCategoryIndex == categoryIndex ? -1 : categoryIndex;
        bool showCategoryFiles = expandedCategoryIndex >= 0;
        currentPakFileList = showCategoryFiles ? categoryPakFileList : pakFileList;
        // Bounds are updated before rebuilding, because the rebuild sizes its children from the
        // panel's current ClientSize.
        UpdateFileCategoryBounds();
        RebuildCategoryAccordion();
        if (showCategoryFiles)
            SetStatus($"当前分类：{categoryEntries[categoryIndex].Name}（{categoryEntries[categoryIndex].PakIndices.Count} 个资源文件）");
    }

    /// <summary>
    /// Lays out the file list area in one of three ways: the plain list filling it, the accordion
    /// filling it when a category is expanded, or the plain list stacked above the collapsed
    /// headers.
    /// </summary>
    private void UpdateFileCategoryBounds()
    {
        // Skipped while the area has no size, such as when minimised, because the height
        // arithmetic below would go negative.
        if (fileListArea == null || fileListArea.IsDisposed ||
            fileListArea.ClientSize.Width <= 0 || fileListArea.ClientSize.Height <= 0)
            return;

        // Categories are shown only when the folder tab is both present and selected, the
        // accordion is visible and there is at least one category.
        bool showFolderCategories = sourceTabs.TabPages.Count > 1 &&
            sourceTabs.SelectedIndex == 1 && categoryAccordionPanel.Visible &&
            categoryEntries.Count > 0;
        bool categoryExpanded = showFolderCategories && expandedCategoryIndex >= 0;

        if (!showFolderCategories)
        {
            categoryAccordionPanel.Dock = DockStyle.None;
            pakFileList.Visible = true;
            pakFileList.Dock = DockStyle.Fill;
            return;
        }

        if (categoryExpanded)
        {
            pakFileList.Visible = false;
            pakFileList.Dock = DockStyle.None;
            categoryAccordionPanel.Dock = DockStyle.Fill;
            return;
        }

        pakFileList.Visible = true;
        pakFileList.Dock = DockStyle.None;
        categoryAccordionPanel.Dock = DockStyle.None;

        int width = fileListArea.ClientSize.Width;
        int totalHeight = fileListArea.ClientSize.Height;
        int minimumCategoryHeight = Math.Max(25, categoryEntries.Count * 25);
        // Header height is capped at half the area, with a minimum of 25 px.
        int categoryHeight = Math.Min(minimumCategoryHeight, Math.Max(25, totalHeight / 2));

        // 未展开时认证文件的理想高度应刚好容纳全部项目。
        int fileIdealHeight = Math.Max(
            pakFileList.ItemHeight + 4,
            pakFileList.Items.Count * pakFileList.ItemHeight + 4);
        // Worked case: total 400 with 6 categories gives 150 for the headers; 30 items at 16 px
        // want 484, so the list gets min(484, 250) = 250.
        int fileHeight = Math.Min(fileIdealHeight,
            Math.Max(pakFileList.ItemHeight + 4, totalHeight - categoryHeight));

        // Headers take back whatever the list leaves; in the case above that is min(150, 150) =
        // 150, and with only 5 items the list takes 84 and the headers keep 150.
        categoryHeight = Math.Min(minimumCategoryHeight, Math.Max(0, totalHeight - fileHeight));
        pakFileList.SetBounds(0, 0, width, fileHeight);
        categoryAccordionPanel.SetBounds(0, fileHeight, width, categoryHeight);
    }

    /// <summary>
    /// Used by both file lists, so the entry's position in pakFiles is looked up by IndexOf instead
    /// of taken from e.Index, which differs inside a category list.
    /// </summary>
    private void DrawPakFileItem(object? sender, DrawItemEventArgs e)
    {
        if (sender is not ListBox listBox || e.Index < 0 || e.Index >= listBox.Items.Count ||
            listBox.Items[e.Index] is not PakFileEntry entry)
            return;

        int archiveIndex = pakFiles.IndexOf(entry);
        using (SolidBrush background = new(e.State.HasFlag(DrawItemState.Selected)
            ? currentTheme.Hover
            : currentTheme.Surface))
            e.Graphics.FillRectangle(background, e.Bounds);

        Rectangle iconBounds = new(e.Bounds.Left + 5, e.Bounds.Top + 5, 11, 10);
        string extension = Path.GetExtension(entry.Path);
        // The extension match ignores case; these four archive types are flagged while no password
        // is set on the entry.
        bool needsPassword = (string.Equals(extension, ".pak", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase)) &&
            entry.Password == null;

        // Status precedence: a failed open (red cross), then a missing password (amber triangle
        // with stroke), then the archive being edited (orange star), and otherwise a green check
        // mark.
        using (Pen iconPen = new(entry.OpenFailed ? Color.Red :
            needsPassword ? Color.Goldenrod :
            archiveIndex == activePakIndex ? Color.Orange : Color.FromArgb(42, 170, 105), 2))
        {
            if (entry.OpenFailed)
            {
                e.Graphics.DrawLine(iconPen, iconBounds.Left, iconBounds.Top, iconBounds.Right, iconBounds.Bottom);
                e.Graphics.DrawLine(iconPen, iconBounds.Right, iconBounds.Top, iconBounds.Left, iconBounds.Bottom);
            }
            else if (needsPassword)
            {
                e.Graphics.DrawPolygon(iconPen, new[]
                {
                    new Point(iconBounds.Left + 5, iconBounds.Top),
                    new Point(iconBounds.Right, iconBounds.Bottom),
                    new Point(iconBounds.Left, iconBounds.Bottom),
                });
                e.Graphics.DrawLine(iconPen, iconBounds.Left + 5, iconBounds.Top + 3, iconBounds.Left + 5, iconBounds.Top + 6);
            }
            else if (archiveIndex == activePakIndex)
            {
                e.Graphics.DrawLine(iconPen, iconBounds.Left + 5, iconBounds.Top, iconBounds.Left + 5, iconBounds.Bottom);
                e.Graphics.DrawLine(iconPen, iconBounds.Left, iconBounds.Top + 5, iconBounds.Right, iconBounds.Top + 5);
                e.Graphics.DrawLine(iconPen, iconBounds.Left + 1, iconBounds.Top + 1, iconBounds.Right - 1, iconBounds.Bottom - 1);
                e.Graphics.DrawLine(iconPen, iconBounds.Right - 1, iconBounds.Top + 1, iconBounds.Left + 1, iconBounds.Bottom - 1);
            }
            else
            {
                e.Graphics.DrawLine(iconPen, iconBounds.Left, iconBounds.Top + 5, iconBounds.Left + 4, iconBounds.Bottom);
                e.Graphics.DrawLine(iconPen, iconBounds.Left + 4, iconBounds.Bottom, iconBounds.Right, iconBounds.Top);
            }
        }

        Color textColor = entry.OpenFailed ? Color.Firebrick :
            needsPassword ? Color.FromArgb(145, 99, 0) : currentTheme.Text;
        // The suffix checks PasswordRejected before OpenFailed, so an entry with both flags shows
        // the password message.
        string suffix = entry.PasswordRejected ? "（密码错误）" :
            entry.OpenFailed ? "（打开失败）" :
            archiveIndex == activePakIndex ? "（编辑中）" : string.Empty;
        string text = Path.GetFileName(entry.Path) + suffix;
        TextRenderer.DrawText(e.Graphics, text, Font,
            new Rectangle(e.Bounds.Left + 21, e.Bounds.Top + 2, e.Bounds.Width - 23, e.Bounds.Height - 2),
            textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// Builds a 52 px strip with two 26 px rows, one docked to the top and one to the bottom, and
    /// wires every control to ApplyPreviewOptions or to its own action.
    /// </summary>
    private Control BuildDisplayOptions()
    {
        Panel panel = new()
        {
            Dock = DockStyle.Top, Height = 52,
            BackColor = Color.FromArgb(246, 246, 246),
        };

        FlowLayoutPanel rowOne = new() { Dock = DockStyle.Top, Height = 26, WrapContents = false, Padding = new Padding(4, 2, 0, 0) };
        FlowLayoutPanel rowTwo = new() { Dock = DockStyle.Bottom, Height = 26, WrapContents = false, Padding = new Padding(4, 1, 0, 0) };

        transparencyMode.DropDownStyle = ComboBoxStyle.DropDownList;
        transparencyMode.Width = 82;
        // SelectedIndex is the value read for each combo, so the order of these items matters; the
        // background starts at index 3.
        transparencyMode.Items.AddRange(["透明显示", "特效混合", "原图显示"]);
        transparencyMode.SelectedIndex = 0;
        backgroundMode.DropDownStyle = ComboBoxStyle.DropDownList;
        backgroundMode.Width = 70;
        backgroundMode.Items.AddRange(["黑色", "白色", "灰色", "棋盘格"]);
        backgroundMode.SelectedIndex = 3;
        alignmentMode.DropDownStyle = ComboBoxStyle.DropDownList;
        alignmentMode.Width = 75;
        alignmentMode.Items.AddRange(["居中显示", "左上显示"]);
        alignmentMode.SelectedIndex = 0;
        ConfigureCenteredCombo(transparencyMode);
        ConfigureCenteredCombo(backgroundMode);
        ConfigureCenteredCombo(alignmentMode);

        scaleValue.Minimum = 10; scaleValue.Maximum = 800;
        scaleValue.Value = 100; scaleValue.Width = 55;
        scaleValue.TextAlign = HorizontalAlignment.Center;
        opacityValue.Minimum = 0; opacityValue.Maximum = 100;
        opacityValue.Value = 100; opacityValue.Width = 55;
        opacityValue.TextAlign = HorizontalAlignment.Center;
        opacitySlider.Minimum = 0; opacitySlider.Maximum = 100;
        opacitySlider.Value = 100; opacitySlider.TickStyle = TickStyle.None;
        opacitySlider.AutoSize = false; opacitySlider.Width = 135;
        opacitySlider.Height = 20; opacitySlider.Margin = new Padding(3, 1, 0, 0);
        referenceImage.Text = "选择偏移图示使用参照物"; referenceImage.AutoSize = true;

        rowOne.Controls.Add(transparencyMode);
        rowOne.Controls.Add(new Label { Text = "背景色", AutoSize = true, Margin = new Padding(7, 5, 2, 0) });
        rowOne.Controls.Add(backgroundMode);
        rowOne.Controls.Add(alignmentMode);
        rowOne.Controls.Add(referenceImage);
        rowOne.Controls.Add(new Label { Text = "显示比例", AutoSize = true, Margin = new Padding(8, 5, 2, 0) });
        rowOne.Controls.Add(scaleValue);
        rowOne.Controls.Add(new Label { Text = "%  透明度", AutoSize = true, Margin = new Padding(0, 5, 2, 0) });
        rowOne.Controls.Add(opacityValue);
        rowOne.Controls.Add(new Label { Text = "%", AutoSize = true, Margin = new Padding(0, 5, 0, 0) });
        rowOne.Controls.Add(opacitySlider);

        transparencyMode.SelectedIndexChanged += (_, _) => ApplyPreviewOptions();
        backgroundMode.SelectedIndexChanged += (_, _) => ApplyPreviewOptions();
        alignmentMode.SelectedIndexChanged += (_, _) => ApplyPreviewOptions();
        scaleValue.ValueChanged += (_, _) => ApplyPreviewOptions();
        // The numeric box and the slider mirror each other, and the inequality checks skip writes
        // when they already agree.
        opacityValue.ValueChanged += (_, _) =>
        {
            if (opacitySlider.Value != (int)opacityValue.Value)
                opacitySlider.Value = (int)opacityValue.Value;
            ApplyPreviewOptions();
        };
        opacitySlider.Scroll += (_, _) =>
        {
            if (opacityValue.Value != opacitySlider.Value)
                opacityValue.Value = opacitySlider.Value;
            ApplyPreviewOptions();
        };
        referenceImage.CheckedChanged += (_, _) => ApplyPreviewOptions();

        // Quick offsets span the signed 16-bit range.
        quickX.Minimum = quickY.Minimum = -32768;
        quickX.Maximum = quickY.Maximum = 32767;
        quickX.Value = quickY.Value = 1; quickX.Value = quickY.Value = 0; // 同 DialogUi.Number：Mono 下从未离开初值 0 的数字框会丢掉第一次键入的内容。
        quickX.TextAlign = quickY.TextAlign = HorizontalAlignment.Center;
        quickX.Width = quickY.Width = 55;

        rowTwo.Controls.Add(new Label { Text = "快速调整坐标", AutoSize = true, Margin = new Padding(0, 5, 3, 0) });
        rowTwo.Controls.Add(MiniButton("←", (_, _) => ChangeSelectedOffset(-1, 0)));
        rowTwo.Controls.Add(MiniButton("→", (_, _) => ChangeSelectedOffset(1, 0)));
        rowTwo.Controls.Add(MiniButton("↑", (_, _) => ChangeSelectedOffset(0, -1)));
        rowTwo.Controls.Add(MiniButton("↓", (_, _) => ChangeSelectedOffset(0, 1)));
        rowTwo.Controls.Add(quickX);
        rowTwo.Controls.Add(quickY);
        // Resetting zeroes both boxes and then saves them as absolute coordinates.
        rowTwo.Controls.Add(MiniButton("重置", (_, _) =>
        {
            quickX.Value = quickY.Value = 0;
            ApplyQuickCoordinates(false);
        }));
        rowTwo.Controls.Add(MiniButton("绝对保存", (_, _) => ApplyQuickCoordinates(false)));
        rowTwo.Controls.Add(MiniButton("相对保存", (_, _) => ApplyQuickCoordinates(true)));

        autoPlay.Text = "多选自动播放动画"; autoPlay.AutoSize = true;
        autoPlay.Margin = new Padding(8, 4, 0, 0);
        playInterval.Minimum = 20; playInterval.Maximum = 10000;
        playInterval.Value = 150; playInterval.Width = 58;
        playInterval.TextAlign = HorizontalAlignment.Center;
        skipEmpty.Text = "跳过空图片"; skipEmpty.AutoSize = true;
        skipEmpty.Margin = new Padding(3, 4, 0, 0);
        rowTwo.Controls.Add(autoPlay);
        rowTwo.Controls.Add(new Label { Text = "播放速度", AutoSize = true, Margin = new Padding(5, 5, 2, 0) });
        rowTwo.Controls.Add(playInterval);
        rowTwo.Controls.Add(skipEmpty);

        autoPlay.CheckedChanged += OnAutoPlayChanged;
        // The timer interval follows the numeric box; the initial 150 set below matches that box's
        // default.
        playInterval.ValueChanged += (_, _) => playTimer.Interval = (int)playInterval.Value;
        playTimer.Interval = 150;

        panel.Controls.Add(rowOne);
        panel.Controls.Add(rowTwo);
        return panel;
    }

    /// <summary>
    /// Single-character arrow buttons are 38 px wide and longer labels 70 px, all at a fixed height
    /// of 23.
    /// </summary>
    private static Button MiniButton(string text, EventHandler click)
    {
        int width = text.Length <= 1 ? 38 : 70;
        Button button = new()
        {
            Text = text,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Width = width,
            Height = 23,
            Margin = new Padding(1, 0, 1, 0),
        };
        button.Click += click;
        return button;
    }
}
