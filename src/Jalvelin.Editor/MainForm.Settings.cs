/*
 * Builds and themes the main window's settings side. ApplyTheme pushes one EditorTheme's colors
 * onto the toolbars, status bar, lists and settings panel. It recurses through child controls,
 * then sets the window caption colors through DwmSetWindowAttribute. AddPersonalSettingsButton
 * builds a drop-down that hosts a scrolling panel of switches, combos and number boxes, and
 * animates its width when it opens. The handlers run in order: opening sets the target size,
 * opened posts the animation start, each timer tick widens the drop-down, and closing stops the
 * timer. BuildFilePanel and ConfigurePakFileList lay out the tabbed file area and wire the
 * owner-drawn file lists.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Applies a theme to every themed part of the form and refreshes the view. With persist false,
    /// as ApplyThemeByName passes, nothing is written, so restoring a saved theme does not save it
    /// again. A null theme leaves the current one in place.
    /// </summary>
    private void ApplyTheme(EditorTheme theme, bool persist)
    {
        if (theme is null) return;
        currentTheme = theme;
        DialogUi.SetTheme(theme);
        BackColor = theme.Base;
        ForeColor = theme.Text;
        // Each strip gets its own renderer instance built from the new theme, because renderers
        // capture the theme's colors.
        toolbar.Renderer = new ToolbarCardRenderer(theme);
        leftToolbar.Renderer = new ToolbarCardRenderer(theme);
        personalBar.Renderer = new ToolStripProfessionalRenderer(new LightBlueColorTable(theme))
        {
            RoundedEdges = false
        };
        foreach (var strip in new[] { toolbar, leftToolbar, personalBar })
        {
            strip.BackColor = theme.Base;
            strip.ForeColor = theme.Text;
        }
        status.Renderer = new ToolStripProfessionalRenderer(new LightBlueColorTable(theme));
        status.BackColor = theme.Section;
        status.ForeColor = theme.Text;
        if (personalSettingsButton?.DropDown is not null)
        {
            personalSettingsButton.DropDown.Renderer = new ToolStripProfessionalRenderer(new LightBlueColorTable(theme)) { RoundedEdges = false };
            personalSettingsButton.DropDown.BackColor = theme.Surface;
            if (personalSettingsHost is not null) personalSettingsHost.BackColor = theme.Surface;
        }
        navigationPanel.BackColor = theme.Surface;
        workspace.BackColor = theme.Surface;
        contentSplit.BackColor = theme.Surface;
        pakFileList.BackColor = theme.Surface;
        pakFileList.ForeColor = theme.Text;
        categoryPakFileList.BackColor = theme.Surface;
        categoryPakFileList.ForeColor = theme.Text;
        categoryAccordionPanel.BackColor = theme.Surface;
        quickJumpStrip.BackColor = theme.Surface;
        quickJumpStrip.ForeColor = theme.Text;
        currentFolderText.BackColor = theme.Surface;
        currentFolderText.ForeColor = theme.Text;
        sourceTabs.BackColor = theme.Base;
        // The recursive pass runs after the fixed assignments above. Panels, labels and inputs
        // inside the workspace then take their colors from their control type rather than from the
        // per-field lines.
        ApplyThemeToControl(workspace, theme);
        if (personalSettingsPanel is not null)
        {
            personalSettingsPanel.BackColor = theme.Surface;
            ApplyThemeToControl(personalSettingsPanel, theme);
        }
        if (themeButton is not null)
            foreach (ToolStripItem item in themeButton.DropDownItems)
                if (item is ToolStripMenuItem menu) menu.Checked = ReferenceEquals(menu.Tag, theme);
        // The accordion is rebuilt instead of recolored, so its items pick up the new colors when
        // they are created again.
        RebuildCategoryAccordion();
        ApplyDarkCaption();
        Invalidate(true);
        pakFileList.Invalidate();
        categoryPakFileList.Invalidate();
        sourceTabs.Invalidate();
        if (persist) SavePersonalSettings();
    }

    /// <summary>
    /// Walks the control tree depth first and colors each control by its type. PreviewCanvas and
    /// ThumbnailGrid return before the recursion, so neither they nor any of their children are
    /// touched. Labels tagged "ThemeSection", which AddSection creates, get the section color;
    /// other labels become transparent over their parent.
    /// </summary>
    private static void ApplyThemeToControl(Control control, EditorTheme theme)
    {
        if (control is PreviewCanvas || control is ThumbnailGrid) return;
        // A toggle switch is themed by its own method, then still falls through to the type checks
        // below.
        if (control is AnimatedToggleSwitch toggle) toggle.ApplyTheme(theme);
        if (control is Panel or TabPage or GroupBox) control.BackColor = theme.Surface;
        if (control is Label)
        {
            control.ForeColor = theme.Text;
            control.BackColor = string.Equals(Convert.ToString(control.Tag), "ThemeSection", StringComparison.Ordinal)
                ? theme.Section
                : Color.Transparent;
        }
        else if (control is ListBox or TextBox or ComboBox or NumericUpDown)
        {
            control.BackColor = theme.Surface;
            control.ForeColor = theme.Text;
        }
        else if (control is Button)
        {
            control.BackColor = theme.Base;
            control.ForeColor = theme.Text;
        }

        foreach (Control child in control.Controls) ApplyThemeToControl(child, theme);
    }

    /// <summary>
    /// Applies the first theme whose name matches exactly with ordinal comparison. An unknown name
    /// changes nothing.
    /// </summary>
    private void ApplyThemeByName(string name)
    {
        foreach (var theme in EditorTheme.All())
        {
            if (!string.Equals(theme.Name, name, StringComparison.Ordinal)) continue;
            ApplyTheme(theme, false);
            break;
        }
    }

    /// <summary>
    /// Sets the window's title bar colors. It needs a window handle, so it returns when none exists
    /// yet. OnHandleCreated calls it again once the handle is made.
    /// </summary>
    private void ApplyDarkCaption()
    {
        if (!IsHandleCreated) return;
        try
        {
            // Only the theme with exactly this name counts as dark. Every other theme uses its own
            // Section and Text colors for the caption.
            bool dark = currentTheme is { Name: "烟晶黑" };
            int useDark = dark ? 1 : 0;
            DwmSetWindowAttribute(Handle, 20, ref useDark, sizeof(int));
            var captionColor = dark ? Color.FromArgb(55, 54, 52) : currentTheme.Section;
            var textColor = dark ? Color.White : currentTheme.Text;
            // Packs the color with red in the low byte, then green and blue above it. For (55, 54,
            // 52) that is 55 + 54·256 + 52·65536 = 3421751.
            int caption = captionColor.R | (captionColor.G << 8) | (captionColor.B << 16);
            int text = textColor.R | (textColor.G << 8) | (textColor.B << 16);
            DwmSetWindowAttribute(Handle, 35, ref caption, sizeof(int));
            DwmSetWindowAttribute(Handle, 36, ref text, sizeof(int));
        }
        catch
        {
            // Window rendering does not depend on the caption color.
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyDarkCaption();
    }

    /// <summary>
    /// Creates the settings drop-down button. Its drop-down holds one ToolStripControlHost wrapping
    /// the panel from CreatePersonalSettingsPanel, and this method wires the open, opened and close
    /// events to the size animation.
    /// </summary>
    private void AddPersonalSettingsButton()
    {
        personalSettingsButton = new ToolStripDropDownButton("个人设置")
        {
            AutoSize = false,
            Size = new Size(92, 25),
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            TextAlign = ContentAlignment.MiddleCenter
        };
        personalSettingsHost = new ToolStripControlHost(CreatePersonalSettingsPanel())
        {
            AutoSize = false,
            Size = new Size(246, 560),
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        var dropDown = new ToolStripDropDown
        {
            AutoSize = false,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            BackColor = Color.FromArgb(232, 246, 252)
        };
        dropDown.Items.Add(personalSettingsHost);
        personalSettingsButton.DropDown = dropDown;
        personalSettingsButton.DropDownOpening += ResizePersonalSettingsDropDown;
        // BeginInvoke defers the start until the opened event has finished, so the drop-down's
        // Bounds are final when StartPersonalSettingsAnimation reads them.
        personalSettingsButton.DropDownOpened += (_, _) => BeginInvoke(new MethodInvoker(StartPersonalSettingsAnimation));
        personalSettingsButton.DropDownClosed += (_, _) =>
        {
            personalSettingsAnimation.Stop();
            personalSettingsAnimationWatch.Reset();
        };
        // A tick every 15 ms gives roughly 33 width steps over the 500 ms animation.
        personalSettingsAnimation.Interval = 15;
        personalSettingsAnimation.Tick += AnimatePersonalSettings;
        personalBar.Items.Add(personalSettingsButton);
    }

    /// <summary>
    /// Lays out the settings rows top to bottom with a running y offset. Rows advance by 29 pixels,
    /// sections by 30, and groups end with a 34 pixel gap. The body starts 890 pixels tall and is
    /// then cut to the last y plus 12, so the outer AutoScroll panel scrolls over exactly the
    /// content.
    /// </summary>
    private Control CreatePersonalSettingsPanel()
    {
        personalSettingsPanel = new Panel
        {
            Width = 246,
            Height = 560,
            AutoScroll = true,
            BackColor = Color.FromArgb(232, 246, 252)
        };
        // The body is wider than the 246 pixel outer panel. With the body at 255 wide, a switch
        // lands at 255 − 58 = 197 and its label is 177 wide.
        personalSettingsBody = new Panel { Width = 255, Height = 890, BackColor = Color.FromArgb(232, 246, 252) };
        personalSettingsPanel.Controls.Add(personalSettingsBody);
        var content = personalSettingsBody;
        int y = 8;
        content.Controls.Add(new Label
        {
            Text = "当前版本：2026.8.26.2",
            Left = 12,
            Top = y,
            Width = 228,
            Height = 23,
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        });
        y += 24;
        content.Controls.Add(new Label
        {
            Text = "更新日期：" + ResolveBuildDate(),
            Left = 12,
            Top = y,
            Width = 228,
            Height = 23,
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        });
        y += 27;
        content.Controls.Add(new Label
        {
            Text = "机器码：" + GetMachineCode(),
            Left = 12,
            Top = y,
            Width = 130,
            Height = 23,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        });
        var machineCodeButton = new Button
        {
            Text = "复制机器码",
            Left = 148,
            Top = y,
            Width = 92,
            Height = 23,
            TextAlign = ContentAlignment.MiddleCenter,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        machineCodeButton.Click += (_, _) =>
        {
            // Clipboard failures are ignored, so a busy clipboard does not raise an error from the
            // click.
            try { Clipboard.SetText(GetMachineCode()); } catch { }
        };
        content.Controls.Add(machineCodeButton);
        y += 34;
        y = AddSection(content, "基本设置", y);
        settingOccupiedPrompt = AddSettingSwitch(content, "文件被占用时编辑提示", y, true);
        y += 29;
        settingReadOnlyPrompt = AddSettingSwitch(content, "文件被占用只读提示", y, true);
        y += 29;
        settingWzlFormat = AddSettingCombo(content, "WZL 默认格式", y, ["提示选择", "标准 WZL", "BLUE PNG", "盛大新三端", "盛大新WZL"]);
        y += 29;
        settingWilFormat = AddSettingCombo(content, "WIL 默认格式", y, ["提示选择", "标准 WIL", "旧版 WIL"]);
        y += 29;
        settingAutoClassify = AddSettingSwitch(content, "文件自动归类", y, true);
        y += 29;
        settingAutoGraphics = AddSettingSwitch(content, "自动加载 Graphics 目录", y, true);
        y += 29;
        settingArrowKeys = AddSettingSwitch(content, "方向键默认控制开关", y, false);
        y += 29;
        settingLegacySelection = AddSettingSwitch(content, "选择文件夹使用旧方式", y, false);
        y += 29;
        settingExportDigits = AddSettingNumber(content, "导出图片文件名长度", y, 3, 10, 6);
        y += 29;
        settingNonExclusiveOpen = AddSettingSwitch(content, "使用非独占方式打开文件", y, true);
        y += 29;
        settingHistoryCount = AddSettingNumber(content, "历史文件记录条数", y, 1, 30, 10);
        y += 29;
        settingLegacyEdit = AddSettingSwitch(content, "传奇3编辑模式", y, false);
        y += 34;
        y = AddSection(content, "文件归类设置", y);
        foreach (var category in ResourceCategoryOrder)
        {
            var check = AddSettingSwitch(content, category, y, true);
            // The indexer overwrites, so a category that appears twice in ResourceCategoryOrder
            // keeps only its last switch.
            categorySettingChecks[category] = check;
            y += 29;
        }
        personalSettingsBody.Height = y + 12;
        // Handlers are attached only after every row exists, so the defaults set during
        // construction, such as each combo's SelectedIndex = 0, raise no OnPersonalSettingChanged.
        // Only direct children of the body are scanned. Switches count as CheckBox here because
        // AddSettingSwitch returns the toggle as one.
        foreach (Control control in content.Controls)
        {
            if (control is CheckBox checkBox) checkBox.CheckedChanged += OnPersonalSettingChanged;
            if (control is NumericUpDown updown) updown.ValueChanged += OnPersonalSettingChanged;
            if (control is ComboBox combo) combo.SelectedIndexChanged += OnPersonalSettingChanged;
        }
        return personalSettingsPanel;
    }

    /// <summary>
    /// Runs before the drop-down shows. The target width reaches from the bar's left edge to the
    /// screen right edge of the navigation panel. The height fills the workspace's first panel
    /// below the bar but is never under 240. The drop-down opens only 12 pixels wide so the
    /// animation can grow it.
    /// </summary>
    private void ResizePersonalSettingsDropDown(object? sender, EventArgs e)
    {
        if (personalSettingsHost is null || personalSettingsPanel is null) return;
        int menuHeight = Math.Max(240, workspace.Panel1.ClientSize.Height - personalBar.Height - 2);
        int menuWidth = GetClosedNavigationScreenRight() - personalBar.PointToScreen(Point.Empty).X;
        // If the computed width is under 190, the navigation panel's width is used instead, and
        // never less than 190.
        if (menuWidth < 190) menuWidth = Math.Max(190, navigationPanel.Width);
        personalSettingsTargetWidth = menuWidth;
        personalSettingsTargetHeight = menuHeight;
        ApplyPersonalSettingsSize(12, menuHeight);
    }

    /// <summary>
    /// Returns the navigation panel's right edge in screen coordinates. Without a parent it falls
    /// back to the bar's left edge plus the panel width.
    /// </summary>
    private int GetClosedNavigationScreenRight()
    {
        if (navigationPanel.Parent is null) return personalBar.PointToScreen(Point.Empty).X + navigationPanel.Width;
        return navigationPanel.Parent.RectangleToScreen(navigationPanel.Bounds).Right;
    }

    /// <summary>
    /// Recomputes the width from the drop-down's actual left edge now that it is shown. It keeps
    /// the earlier target when the new width would be under 190, then restarts the stopwatch and
    /// timer.
    /// </summary>
    private void StartPersonalSettingsAnimation()
    {
        if (personalSettingsButton?.DropDown is null || !personalSettingsButton.DropDown.Visible) return;
        int closedRight = GetClosedNavigationScreenRight();
        int dropDownLeft = personalSettingsButton.DropDown.Bounds.Left;
        int menuWidth = closedRight - dropDownLeft;
        int menuHeight = Math.Max(240, workspace.Panel1.ClientSize.Height - personalBar.Height - 2);
        if (menuWidth >= 190) personalSettingsTargetWidth = menuWidth;
        personalSettingsTargetHeight = menuHeight;
        ApplyPersonalSettingsSize(12, personalSettingsTargetHeight);
        personalSettingsAnimationWatch.Restart();
        personalSettingsAnimation.Start();
    }

    /// <summary>
    /// Each tick maps elapsed time over 500 ms to 0..1 and eases it. For example, at 250 ms linear
    /// progress is 0.5, eased 1 − 0.5³ = 0.875; with a 300 target the width is 12 + round(288 ×
    /// 0.875) = 264. A hidden drop-down stops the timer.
    /// </summary>
    private void AnimatePersonalSettings(object? sender, EventArgs e)
    {
        if (personalSettingsButton?.DropDown is null || !personalSettingsButton.DropDown.Visible)
        {
            personalSettingsAnimation.Stop();
            personalSettingsAnimationWatch.Reset();
            return;
        }
        double linearProgress = Math.Max(0, Math.Min(1, personalSettingsAnimationWatch.Elapsed.TotalMilliseconds / 500));
        // 使用三次缓出曲线，让设置面板的展开具有平滑的减速效果。
        double progress = 1 - Math.Pow(1 - linearProgress, 3);
        int width = 12 + (int)Math.Round((Math.Max(12, personalSettingsTargetWidth) - 12) * progress);
        ApplyPersonalSettingsSize(width, personalSettingsTargetHeight);
        if (linearProgress >= 1)
        {
            personalSettingsAnimation.Stop();
            personalSettingsAnimationWatch.Stop();
            // The last step sets the exact target, so rounding cannot leave the drop-down a pixel
            // short.
            ApplyPersonalSettingsSize(personalSettingsTargetWidth, personalSettingsTargetHeight);
        }
    }

    /// <summary>
    /// Clears the minimum and maximum sizes before setting Size so earlier limits cannot clamp it,
    /// then pins the maximum to the new size. The host and panel are 2 pixels smaller each way and
    /// never below 1.
    /// </summary>
    private void ApplyPersonalSettingsSize(int width, int height)
    {
        personalSettingsButton.DropDown.AutoSize = false;
        personalSettingsButton.DropDown.MinimumSize = Size.Empty;
        personalSettingsButton.DropDown.MaximumSize = Size.Empty;
        personalSettingsButton.DropDown.Size = new Size(width, height);
        personalSettingsButton.DropDown.MaximumSize = new Size(width, height);
        personalSettingsHost!.Size = new Size(Math.Max(1, width - 2), Math.Max(1, height - 2));
        personalSettingsPanel!.Size = personalSettingsHost.Size;
        // 展开动画期间内容保持完整宽度由下拉框裁剪：Mono 下锚定的标签在内容缩到 1 像素后不会恢复原宽度，会盖住开关。
        if (width >= personalSettingsTargetWidth) personalSettingsBody!.Width = Math.Max(1, personalSettingsPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
    }

    /// <summary>
    /// Adds a full-width header label tagged so ApplyThemeToControl gives it the section color, and
    /// returns y advanced by 30 for the next row.
    /// </summary>
    private static int AddSection(Control parent, string text, int y)
    {
        var label = new Label
        {
            Text = text,
            Tag = "ThemeSection",
            Left = 0,
            Top = y,
            Width = parent.ClientSize.Width,
            Height = 25,
            BackColor = Color.FromArgb(207, 235, 248),
            ForeColor = Color.FromArgb(27, 76, 101),
            Padding = new Padding(12, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        parent.Controls.Add(label);
        return y + 30;
    }

    /// <summary>
    /// Places a label and a 40 by 19 toggle on one row. The toggle is right-anchored 18 pixels in
    /// from the edge but never left of 130, and the label takes the width before it, at least 80.
    /// </summary>
    private static CheckBox AddSettingSwitch(Control parent, string text, int y, bool value)
    {
        int switchLeft = Math.Max(130, parent.ClientSize.Width - 40 - 18);
        var label = new Label
        {
            Text = text,
            Left = 12,
            Top = y,
            Height = 23,
            Width = Math.Max(80, switchLeft - 20),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        var check = new AnimatedToggleSwitch(value)
        {
            Left = switchLeft,
            Top = y + 2,
            Width = 40,
            Height = 19,
            Anchor = AnchorStyles.Right | AnchorStyles.Top
        };
        parent.Controls.Add(label);
        parent.Controls.Add(check);
        return check;
    }

    private static ComboBox AddSettingCombo(Control parent, string text, int y, object[] values)
    {
        // The label column is half the parent width, held between 104 and 138. At 255 wide it is
        // 127, giving a 107 wide label and a 255 − 127 − 15 = 113 wide combo.
        int width = Math.Min(138, Math.Max(104, parent.ClientSize.Width / 2));
        parent.Controls.Add(new Label
        {
            Text = text,
            Left = 12,
            Top = y,
            Height = 23,
            Width = width - 20,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        });
        var combo = new ComboBox
        {
            Left = width,
            Top = y + 1,
            Width = Math.Max(75, parent.ClientSize.Width - width - 15),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        ConfigureCenteredCombo(combo);
        combo.Items.AddRange(values);
        // Starts on the first entry, so every combo has a selection before any saved setting is
        // loaded.
        combo.SelectedIndex = 0;
        parent.Controls.Add(combo);
        return combo;
    }

    /// <summary>
    /// Same row pattern with a 55 wide number box. At 255 wide it sits at max(130, 185) = 185.
    /// Setting Value after Minimum and Maximum keeps the default inside the range.
    /// </summary>
    private static NumericUpDown AddSettingNumber(Control parent, string text, int y, int min, int max, int value)
    {
        int width = 55;
        int left = Math.Max(130, parent.ClientSize.Width - width - 15);
        parent.Controls.Add(new Label
        {
            Text = text,
            Left = 12,
            Top = y,
            Height = 23,
            Width = Math.Max(80, left - 20),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        });
        var number = new NumericUpDown
        {
            Left = left,
            Top = y + 1,
            Width = width,
            Minimum = min,
            Maximum = max,
            Value = value,
            TextAlign = HorizontalAlignment.Center,
            Anchor = AnchorStyles.Right | AnchorStyles.Top
        };
        parent.Controls.Add(number);
        return number;
    }

    /// <summary>
    /// Switches the combo to owner drawing so each entry's text is drawn centered and ends with an
    /// ellipsis if it is too wide.
    /// </summary>
    private static void ConfigureCenteredCombo(ComboBox combo)
    {
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        combo.DrawItem += static (sender, e) =>
        {
            e.DrawBackground();
            var owner = (ComboBox)sender!;
            // Index is −1 when the combo paints with no item, so only the background and focus
            // rectangle are drawn then.
            if (e.Index >= 0 && e.Index < owner.Items.Count)
                TextRenderer.DrawText(e.Graphics, owner.Items[e.Index].ToString(), owner.Font, e.Bounds, e.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
    }

    /// <summary>
    /// Derives an 8-digit uppercase hex code from the machine and user names. Each character is
    /// XORed into a 32-bit hash and then multiplied, so the same pair always gives the same code.
    /// </summary>
    private static string GetMachineCode()
    {
        string raw = Environment.MachineName + "|" + Environment.UserName;
        uint hash = 2166136261;
        foreach (char ch in raw) { hash ^= ch; hash *= 16777619; }
        return hash.ToString("X8");
    }

    /// <summary>
    /// Configures any list passed in with the same handlers. The MouseDown lambda records which
    /// list the user pressed last in currentPakFileList.
    /// </summary>
    private void ConfigurePakFileList(ListBox list)
    {
        list.Dock = DockStyle.Fill;
        list.IntegralHeight = false;
        list.HorizontalScrollbar = true;
        list.BackColor = Color.FromArgb(248, 252, 254);
        list.DrawMode = DrawMode.OwnerDrawFixed;
        list.ItemHeight = 21;
        list.DrawItem += DrawPakFileItem;
        list.SelectedIndexChanged += OnPakFileSelected;
        list.DoubleClick += OnPakFileDoubleClick;
        list.MouseDown += (_, _) => currentPakFileList = list;
    }

    /// <summary>
    /// Builds the file side: source tabs, the current-folder line, and a fill area holding the file
    /// list and the category accordion.
    /// </summary>
    private Control BuildFilePanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill };

        sourceTabs.Dock = DockStyle.Top;
        sourceTabs.Height = 28;
        sourceTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        sourceTabs.SizeMode = TabSizeMode.Normal;
        sourceTabs.Padding = new Point(12, 3);
        sourceTabs.ShowToolTips = true;
        sourceTabs.DrawItem += DrawSourceTab;
        sourceTabs.MouseDown += OnSourceTabMouseDown;
        sourceTabs.SelectedIndexChanged += OnSourceTabSelected;
        sourceTabs.TabPages.Add(new TabPage("文件"));

        currentFolderText.Dock = DockStyle.Top;
        currentFolderText.Height = 23;
        currentFolderText.BorderStyle = BorderStyle.FixedSingle;
        currentFolderText.TextAlign = ContentAlignment.MiddleLeft;
        currentFolderText.Padding = new Padding(4, 0, 4, 0);
        currentFolderText.AutoEllipsis = true;
        currentFolderText.TabStop = false;
        currentFolderText.AccessibleName = "当前资源目录";

        categoryList.Dock = DockStyle.Bottom;
        categoryList.IntegralHeight = false;
        categoryList.DrawMode = DrawMode.OwnerDrawFixed;
        categoryList.ItemHeight = 25;
        categoryList.BorderStyle = BorderStyle.None;
        categoryList.Visible = false;
        categoryList.DrawItem += DrawCategoryItem;
        categoryList.SelectedIndexChanged += OnCategorySelected;

        // With Dock set to None, the accordion is placed by code rather than by docking;
        // fileListArea's Resize calls UpdateFileCategoryBounds, and the accordion rebuilds its
        // items whenever its own size changes.
        categoryAccordionPanel.Dock = DockStyle.None;
        categoryAccordionPanel.AutoScroll = true;
        categoryAccordionPanel.BackColor = currentTheme.Surface;
        categoryAccordionPanel.Visible = false;
        categoryAccordionPanel.Resize += (_, _) => RebuildCategoryAccordion();

        fileListArea.Dock = DockStyle.Fill;
        fileListArea.BackColor = currentTheme.Surface;
        fileListArea.Resize += (_, _) => UpdateFileCategoryBounds();
        fileListArea.Controls.Add(pakFileList);
        fileListArea.Controls.Add(categoryAccordionPanel);

        // Docked controls are laid out from the last added back to the first. The tabs therefore
        // sit at the very top, the folder line below them, and fileListArea fills what remains;
        // changing this order moves the bars.
        panel.Controls.Add(fileListArea);
        panel.Controls.Add(currentFolderText);
        panel.Controls.Add(sourceTabs);
        return panel;
    }
}
