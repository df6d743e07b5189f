/*
 * Builds the main editor window. The constructor creates a split workspace. The left side is a
 * navigation panel holding file lists, a left toolbar and a personal-settings bar. The right side
 * holds a toolbar, display options, a preview canvas and a thumbnail grid, with a status strip
 * along the bottom. BuildToolbar runs before the personal settings and recent lists load, and the
 * theme is applied once everything is in place. The two pak file lists share one context menu, and
 * whichever list opened it is remembered in currentPakFileList. ResolveBuildDate yields a date
 * string from generated build info, the assembly version or today's date.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Same value as the Win32 WM_SETREDRAW message, which turns a window's repainting off or on.
    /// </summary>
    private const int WmSetRedraw = 0x000B;
    private readonly ToolStrip toolbar = new();
    private readonly ToolStrip leftToolbar = new();
    private ToolStripDropDownButton personalSettingsButton = null!;
    private readonly ToolStrip personalBar = new();
    private ToolStripControlHost personalSettingsHost = null!;
    private readonly SplitContainer workspace = new();
    private readonly SplitContainer contentSplit = new();
    private readonly Panel navigationPanel = new();
    private Panel personalSettingsPanel = null!;
    private Panel personalSettingsBody = null!;
    /// <summary>
    /// Timer and stopwatch pair kept for animating the personal settings panel toward
    /// personalSettingsTargetWidth and personalSettingsTargetHeight.
    /// </summary>
    private readonly System.Windows.Forms.Timer personalSettingsAnimation = new();
    private readonly Stopwatch personalSettingsAnimationWatch = new();
    /// <summary>
    /// Starts on the first theme in the list, so there is always a valid theme before any saved
    /// choice is applied.
    /// </summary>
    private EditorTheme currentTheme = EditorTheme.All()[0];
    private readonly List<string> recentFolders = [];
    private readonly List<string> recentFiles = [];
    private readonly PreviewCanvas preview = new();
    private readonly ThumbnailGrid thumbnails = new();
    private readonly QuickJumpStrip quickJumpStrip = new();
    private readonly ListBox pakFileList = new();
    private readonly ListBox categoryPakFileList = new();
    private readonly ListBox categoryList = new();
    private readonly Panel categoryAccordionPanel = new BufferedPanel();
    private readonly Panel fileListArea = new BufferedPanel();
    private readonly TabControl sourceTabs = new();
    private readonly ToolTip sourceToolTip = new();
    /// <summary>
    /// A non-folder group that backs the view when single files are opened, and the group the form
    /// starts on.
    /// </summary>
    private readonly SourceGroup singleFileGroup = new() { Name = "文件", IsFolder = false };
    private readonly List<CategoryEntry> categoryEntries = [];
    /// <summary>
    /// Keys are compared with an ordinal, case-insensitive comparer, so names that differ only in
    /// letter case share one check box.
    /// </summary>
    private readonly Dictionary<string, CheckBox> categorySettingChecks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Label currentFolderText = new();
    private readonly ComboBox transparencyMode = new();
    private readonly ComboBox backgroundMode = new();
    private readonly ComboBox alignmentMode = new();
    private string currentResourceFormat = "PAK";
    private readonly NumericUpDown scaleValue = new();
    private readonly NumericUpDown opacityValue = new();
    private readonly TrackBar opacitySlider = new();
    private readonly NumericUpDown quickX = new();
    private readonly NumericUpDown quickY = new();
    private readonly NumericUpDown playInterval = new();
    private readonly CheckBox autoPlay = new();
    private readonly CheckBox skipEmpty = new();
    private readonly CheckBox referenceImage = new();
    private readonly System.Windows.Forms.Timer playTimer = new();
    private readonly List<int> playbackSelection = [];
    private readonly StatusStrip status = new();
    private readonly ToolStripStatusLabel statusText = new();
    private readonly ToolStripStatusLabel countText = new();
    private readonly ToolStripStatusLabel imageText = new();
    private readonly ToolStripStatusLabel offsetText = new();
    private readonly ToolStripStatusLabel formatText = new();
    private readonly ToolStripStatusLabel selectionText = new();
    private readonly ToolStripStatusLabel operationText = new();
    private readonly ToolStripProgressBar operationProgress = new();
    private bool showBatchExportSelectionTip = true;
    private bool resourceViewRedrawSuspended;
    private bool loadingControlsRedrawSuspended;
    private bool advancingPlayback;
    private bool loadingPakEntry;
    private bool updatingSourceTabs;
    private bool switchingSourceGroup;
    private int personalSettingsTargetWidth;
    private int personalSettingsTargetHeight;
    /// <summary>
    /// Both indexes start at -1, below any valid zero-based index.
    /// </summary>
    private int activePakIndex = -1;
    private int expandedCategoryIndex = -1;
    /// <summary>
    /// Starts as null despite its non-nullable type; the null-forgiving initializer only quiets the
    /// compiler, so reads before assignment still see null.
    /// </summary>
    private Etmir2Pak pak = null!;
    private string? currentPath;
    private bool changed;
    /// <summary>
    /// Case-insensitive ordinal keys, so two keys that differ only in letter case reach the same
    /// stored password.
    /// </summary>
    private readonly Dictionary<string, string> sessionPakPasswords = new(StringComparer.OrdinalIgnoreCase);
    private ToolStripSplitButton folderButton = null!;
    private ToolStripSplitButton fileButton = null!;
    private bool arrangingLeftToolbar;
    private SourceGroup folderGroup = null!;
    private SourceGroup activeSourceGroup = null!;
    private List<PakFileEntry> pakFiles = null!;
    private bool changingPakSelection;
    private bool changingCategorySelection;
    private ToolStripDropDownButton themeButton = null!;
    private CheckBox settingNonExclusiveOpen = new();
    private CheckBox settingAutoClassify = new();
    private CheckBox settingOccupiedPrompt = new();
    private CheckBox settingReadOnlyPrompt = new();
    private CheckBox settingAutoGraphics = new();
    private CheckBox settingArrowKeys = new();
    private CheckBox settingLegacySelection = new();
    private CheckBox settingLegacyEdit = new();
    private NumericUpDown settingHistoryCount = new();
    private NumericUpDown settingExportDigits = new();
    private ComboBox settingWzlFormat = new();
    private ComboBox settingWilFormat = new();
    private bool loadingSettings;
    private string batchExportCompletionMessage = null!;
    private bool rebuildingCategoryAccordion;
    /// <summary>
    /// Points at pakFileList from the constructor on, and the shared context menu switches it to
    /// whichever list box opened the menu.
    /// </summary>
    private ListBox currentPakFileList;

    /// <summary>
    /// Imported from dwmapi; the attribute value is passed by reference together with its size in
    /// bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Imported from user32 for sending raw window messages such as WmSetRedraw.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, int message, nint wParam, nint lParam);

    /// <summary>
    /// Tries three sources in order and returns the first usable one, so this never returns null or
    /// an empty string.
    /// </summary>
    private static string ResolveBuildDate()
    {
        // Looks the type up by name without throwing, so a build that lacks it simply skips to the
        // version check.
        Type? generatedInfo = typeof(MainForm).Assembly.GetType("Jalvelin.Editor.BuildInfo", false);
        if (generatedInfo is not null)
        {
            // Public and non-public static fields are both accepted, and a field that is missing
            // or not a string yields null here.
            FieldInfo? field = generatedInfo.GetField("BuildDate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            string? buildDate = field?.GetValue(null) as string;
            if (!string.IsNullOrWhiteSpace(buildDate))
            {
                return buildDate;
            }
        }

        Version? version = typeof(MainForm).Assembly.GetName().Version;
        // Only a version whose major part is at least 2000 and whose minor and build parts are
        // positive is read as year, month and day. For example, a minor part of 5 is padded to
        // "05" by the D2 format.
        if (version != null && version.Major >= 2000 && version.Minor > 0 && version.Build > 0)
        {
            return $"{version.Major:D4}-{version.Minor:D2}-{version.Build:D2}";
        }

        // Last resort: today's local date in ISO order.
        return DateTime.Today.ToString("yyyy-MM-dd");
    }

    public MainForm()
    {
        // Both references start on the single-file group, so list code has a valid group and entry
        // list before any folder is opened.
        activeSourceGroup = singleFileGroup;
        pakFiles = singleFileGroup.Entries;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Text = WindowCaption;
        Rectangle workArea = Screen.PrimaryScreen!.WorkingArea;
        // Keep a 1365x818 default size even on small screens, but never larger than the visible work area.
        Size = new Size(Math.Min(1365, workArea.Width), Math.Min(818, workArea.Height));
        // Keep the minimum bounded by the actual screen and free of resize/anchor conflicts.
        MinimumSize = new Size(Math.Min(1180, workArea.Width), 650);
        StartPosition = FormStartPosition.CenterScreen;
        // The form font is 9 points, and child controls inherit it unless they set their own.
        Font = new Font("宋体", 9F);
        // Uses the icon associated with the running executable.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(229, 243, 250);

        // The toolbars must exist before personal settings load, since settings and the theme act
        // on their items.
        BuildToolbar();
        LoadPersonalSettings();
        LoadRecentFolders();
        LoadRecentFiles();

        preview.Dock = DockStyle.Fill;
        preview.BackColor = Color.Black;
        // The preview shows on black with the image centred.
        preview.CenterImage = true;

        thumbnails.Dock = DockStyle.Fill;
        thumbnails.BackColor = Color.White;
        thumbnails.SelectedIndexChanged += OnThumbnailSelectionChanged;
        thumbnails.ItemDoubleClick += (_, _) => EditCoordinates();
        thumbnails.ContextMenuStrip = BuildThumbnailContextMenu();
        // The strip only raises a request; SelectIndex does the actual selection, so jumping
        // follows the same path as other selection changes.
        quickJumpStrip.JumpRequested += (_, _) => SelectIndex(quickJumpStrip.RequestedIndex);

        // The size is set before the minimum sizes and splitter distance. On the control's small
        // default size those values would not fit. Here 280 + 5 + 360 = 645 fits inside 940, and a
        // distance of 465 leaves 470 for Panel2.
        contentSplit.Size = new Size(940, 600);
        contentSplit.Dock = DockStyle.Fill;
        contentSplit.BorderStyle = BorderStyle.FixedSingle;
        contentSplit.Orientation = Orientation.Vertical;
        contentSplit.SplitterWidth = 5;
        contentSplit.Panel1MinSize = 280;
        contentSplit.Panel2MinSize = 360;
        contentSplit.SplitterDistance = 465;
        contentSplit.Panel1.Controls.Add(preview);
        contentSplit.Panel2.Controls.Add(thumbnails);
        contentSplit.Panel2.Controls.Add(quickJumpStrip);
        // Moving the strip behind the grid in z-order makes WinForms lay it out before the
        // fill-docked thumbnails take the remaining space.
        quickJumpStrip.SendToBack();

        ConfigurePakFileList(pakFileList);
        ConfigurePakFileList(categoryPakFileList);
        currentPakFileList = pakFileList;
        // One menu serves both file lists. Its items act on whichever list currentPakFileList
        // names.
        ContextMenuStrip fileMenu = new();
        fileMenu.Items.Add("复制密码(&Z)", null, CopySelectedPakPassword);
        fileMenu.Items.Add("打开文件位置(&E)", null, OpenSelectedPakLocation);
        pakFileList.ContextMenuStrip = fileMenu;
        categoryPakFileList.ContextMenuStrip = fileMenu;
        // SourceControl is the control that was right-clicked. Recording it here, before any item
        // is clicked, keeps the menu actions on the list the user actually used.
        fileMenu.Opening += (_, _) =>
        {
            if (fileMenu.SourceControl is ListBox box)
            {
                currentPakFileList = box;
            }
        };

        Control filePanel = BuildFilePanel();
        navigationPanel.Dock = DockStyle.Fill;
        navigationPanel.BorderStyle = BorderStyle.FixedSingle;
        navigationPanel.Controls.Add(filePanel);
        // Later-added controls dock first. So personalBar, added last, takes the very top,
        // leftToolbar sits under it, and the file panel gets what remains.
        navigationPanel.Controls.Add(leftToolbar);
        navigationPanel.Controls.Add(personalBar);
        leftToolbar.Dock = DockStyle.Top;
        personalBar.Dock = DockStyle.Top;

        Panel rightPanel = new()
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(236, 247, 252)
        };
        // The fill-docked split is added first so the toolbar and display options, added after it,
        // claim their edges before it fills the rest.
        rightPanel.Controls.Add(contentSplit);
        rightPanel.Controls.Add(BuildDisplayOptions());
        rightPanel.Controls.Add(toolbar);
        toolbar.Dock = DockStyle.Top;

        // As with contentSplit, size comes first. Here 260 + 5 + 640 = 905 fits in 1180.
        // FixedPanel.Panel1 keeps the navigation side at its width while the window resizes.
        workspace.Size = new Size(1180, 610);
        workspace.Dock = DockStyle.Fill;
        workspace.Orientation = Orientation.Vertical;
        workspace.FixedPanel = FixedPanel.Panel1;
        workspace.SplitterWidth = 5;
        workspace.Panel1MinSize = 260;
        workspace.Panel2MinSize = 640;
        workspace.SplitterDistance = 280;
        workspace.Panel1.Controls.Add(navigationPanel);
        workspace.Panel2.Controls.Add(rightPanel);

        // Status fields have fixed widths with left borders as separators, so their positions do
        // not shift as their text changes.
        countText.AutoSize = false;
        countText.Width = 140;
        countText.TextAlign = ContentAlignment.MiddleLeft;
        imageText.AutoSize = false;
        imageText.Width = 110;
        imageText.TextAlign = ContentAlignment.MiddleLeft;
        imageText.BorderSides = ToolStripStatusLabelBorderSides.Left;
        offsetText.AutoSize = false;
        offsetText.Width = 105;
        offsetText.TextAlign = ContentAlignment.MiddleLeft;
        offsetText.BorderSides = ToolStripStatusLabelBorderSides.Left;
        formatText.AutoSize = false;
        formatText.Width = 100;
        formatText.TextAlign = ContentAlignment.MiddleCenter;
        formatText.BorderSides = ToolStripStatusLabelBorderSides.Left;
        selectionText.AutoSize = false;
        selectionText.Width = 62;
        selectionText.Text = "选中";
        selectionText.BorderSides = ToolStripStatusLabelBorderSides.Left;
        operationText.AutoSize = false;
        operationText.Width = 205;
        operationText.TextAlign = ContentAlignment.MiddleLeft;
        operationText.BorderSides = ToolStripStatusLabelBorderSides.Left;
        // The operation label and progress bar start hidden and hold a 0–100 range.
        operationText.Visible = false;
        operationProgress.AutoSize = false;
        operationProgress.Width = 150;
        operationProgress.Height = 16;
        operationProgress.Minimum = 0;
        operationProgress.Maximum = 100;
        operationProgress.Visible = false;
        // Spring lets the general status text take whatever width the fixed-size fields leave.
        statusText.Spring = true;
        statusText.TextAlign = ContentAlignment.MiddleLeft;
        statusText.BorderSides = ToolStripStatusLabelBorderSides.Left;
        status.Items.Add(countText);
        status.Items.Add(imageText);
        status.Items.Add(offsetText);
        status.Items.Add(formatText);
        status.Items.Add(selectionText);
        status.Items.Add(operationText);
        status.Items.Add(operationProgress);
        status.Items.Add(statusText);
        status.Renderer = new ToolStripProfessionalRenderer(new LightBlueColorTable());
        status.BackColor = Color.FromArgb(225, 241, 249);

        Controls.Add(workspace);
        // Added after the workspace, the bottom-docked status strip is laid out first, so the
        // fill-docked workspace never covers it.
        Controls.Add(status);
        status.Dock = DockStyle.Bottom;

        FormClosing += OnClosing;
        AllowDrop = true;
        DragEnter += OnFileDragEnter;
        DragDrop += OnFileDragDrop;
        playTimer.Tick += OnPlayTimer;
        // Applied without persisting, so building the form does not write the theme back to
        // settings.
        ApplyTheme(currentTheme, persist: false);
        // Fills the grid from the still-empty single-file group, so the view starts in a
        // consistent empty state.
        RefreshThumbnails();
        SetStatus("就绪。新建 PAK 的默认密码为 JalveLin。 ");
    }

    private void BuildToolbar()
    {
        // The main and left toolbars share the 87-pixel height that fits the 40x38 icons with
        // text; the personal bar is a slim 27-pixel strip.
        ConfigureToolbar(toolbar, 87);
        ConfigureToolbar(leftToolbar, 87);
        ConfigureToolbar(personalBar, 27);
        AddPersonalSettingsButton();
        AddButton(leftToolbar, "新建", IconKind.New, (_, _) => NewPak());
        AddOpenButton();
        AddFolderButton();
        // Re-spacing runs on every size change and layout pass, so the buttons stay evenly spread
        // when the navigation pane is resized.
        leftToolbar.SizeChanged += (_, _) => ArrangeLeftToolbarButtons();
        leftToolbar.Layout += (_, _) => ArrangeLeftToolbarButtons();
        AddButton("密码管理", IconKind.Password, (_, _) => ChangePassword());
        AddButton("批量改密", IconKind.PasswordBatch, (_, _) => BatchChangePasswords());
        AddButton("格式转换", IconKind.Format, (_, _) => ConvertImages());
        AddButton("批量导入", IconKind.ImportMany, (_, _) => AddImages());
        AddButton("批量导出", IconKind.ExportMany, (_, _) => ExportAll());
        AddButton("批量删除", IconKind.Delete, (_, _) => DeleteImage());
        AddButton("翻转", IconKind.Flip, (_, _) => FlipSelected(false));
        AddButton("跳转", IconKind.Jump, (_, _) => JumpToImage());
        AddButton("坐标调整", IconKind.Coordinates, (_, _) => EditCoordinates());
        AddButton("资源合成", IconKind.Compose, (_, _) => ComposePakFiles());
        AddButton("资源优化", IconKind.ResourceOptimize, (_, _) => OptimizeResources());
        AddButton("批量优化补丁", IconKind.PatchOptimize, (_, _) => OptimizePatchFiles());
        AddButton("关闭文件", IconKind.CloseFile, (_, _) => ClosePak());
        AddMoreButton();
        AddThemeButton();
        // Called once directly, since the strip may already have a width before any layout event
        // fires.
        ArrangeLeftToolbarButtons();
        ApplyTheme(currentTheme, persist: false);
    }

    /// <summary>
    /// Spreads the left toolbar's fixed 60-pixel buttons evenly across its client width by setting
    /// each item's horizontal margin.
    /// </summary>
    private void ArrangeLeftToolbarButtons()
    {
        // The flag blocks re-entry, because changing a margin raises Layout, which calls this
        // method again. A strip with no items or no width is left alone.
        if (arrangingLeftToolbar || leftToolbar.Items.Count == 0 || leftToolbar.ClientSize.Width <= 0)
        {
            return;
        }

        arrangingLeftToolbar = true;
        try
        {
            int count = leftToolbar.Items.Count;
            int buttonWidth = 60;
            // Worked example with width 278, padding 5+3 and 3 items: available = max(8, 278 - 8 -
            // 180) = 90, divider = max(2, 90 / 4) = 22, remainders 11 and 11.
            int available = Math.Max(8, leftToolbar.ClientSize.Width - leftToolbar.Padding.Horizontal - count * buttonWidth);
            int divider = Math.Max(2, available / (count + 1));
            int leftRemainder = divider / 2;
            int rightRemainder = divider - leftRemainder;
            for (int i = 0; i < count; i++)
            {
                // Outer edges get a whole divider and inner sides a half each, so every gap equals
                // one divider. In the example that gives 22 at each end and 11 + 11 = 22 between
                // buttons. A single item gets a full divider on both sides.
                int left = i == 0 ? divider : rightRemainder;
                int right = i == count - 1 ? divider : leftRemainder;
                Padding padding = new(left, 0, right, 0);
                // Assigning only changed margins avoids setting off further layout passes for no
                // effect.
                if (leftToolbar.Items[i].Margin != padding)
                {
                    leftToolbar.Items[i].Margin = padding;
                }
            }
        }
        finally
        {
            arrangingLeftToolbar = false;
        }
    }

    /// <summary>
    /// Adds a right-aligned drop-down to the main toolbar with one menu item per theme, each
    /// showing a colour swatch of its accent.
    /// </summary>
    private void AddThemeButton()
    {
        themeButton = new ToolStripDropDownButton("界面配色");
        themeButton.DropDown = new ToolStripDropDownMenu { ImageScalingSize = new Size(12, 12), Padding = new Padding(2), MinimumSize = new Size(132, 0) };
        themeButton.Alignment = ToolStripItemAlignment.Right;
        themeButton.AutoSize = false;
        themeButton.Size = new Size(82, 68);
        themeButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        themeButton.TextImageRelation = TextImageRelation.ImageAboveText;
        themeButton.TextAlign = ContentAlignment.MiddleCenter;
        themeButton.ImageAlign = ContentAlignment.MiddleCenter;
        themeButton.ImageScaling = ToolStripItemImageScaling.None;
        themeButton.AutoToolTip = false;
        themeButton.ToolTipText = "切换编辑器皮肤颜色";
        themeButton.DropDown.ImageScalingSize = new Size(12, 12);
        themeButton.DropDown.Padding = new Padding(2);
        themeButton.DropDown.MinimumSize = new Size(132, 0);
        foreach (EditorTheme theme in EditorTheme.All())
        {
            // Each item's click applies its own theme with persist set to true, unlike the startup
            // calls, and the theme is also kept in the item's Tag.
            EditorTheme selectedTheme = theme;
            ToolStripMenuItem item = new(theme.Name, CreateThemeSwatch(theme.Accent));
            item.AutoSize = false;
            item.Size = new Size(126, 24);
            item.TextAlign = ContentAlignment.MiddleLeft;
            item.ImageScaling = ToolStripItemImageScaling.None;
            item.Click += (_, _) => ApplyTheme(selectedTheme, persist: true);
            item.Tag = theme;
            themeButton.DropDownItems.Add(item);
        }
        toolbar.Items.Add(themeButton);
        themeButton.DropDown.ImageScalingSize = new Size(12, 12);
        // The small swatch scale and the minimum width are set again each time the menu opens.
        themeButton.DropDownOpening += (_, _) =>
        {
            themeButton.DropDown.ImageScalingSize = new Size(12, 12);
            themeButton.DropDown.MinimumSize = new Size(132, 0);
        };
    }

    /// <summary>
    /// Returns a new 10x10 bitmap that the caller owns: a transparent border pixel around an
    /// accent-filled square.
    /// </summary>
    private static Bitmap CreateThemeSwatch(Color color)
    {
        Bitmap bitmap = new(10, 10, PixelFormat.Format32bppArgb);
        using System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        using SolidBrush brush = new(color);
        graphics.FillRectangle(brush, 1, 1, 8, 8);
        // The outline is drawn at the same 8x8 rectangle, so it covers pixels 1 to 9 and stays
        // inside the 10-pixel image.
        graphics.DrawRectangle(Pens.DimGray, 1, 1, 8, 8);
        return bitmap;
    }

    /// <summary>
    /// AutoSize is turned off so the given height holds regardless of item sizes. The image size is
    /// set for the large 40x38 toolbar icons.
    /// </summary>
    private static void ConfigureToolbar(ToolStrip strip, int height)
    {
        strip.AutoSize = false;
        strip.Height = height;
        strip.GripStyle = ToolStripGripStyle.Hidden;
        strip.ImageScalingSize = new Size(40, 38);
        strip.Padding = new Padding(5, 4, 3, 3);
        strip.Renderer = new ToolStripProfessionalRenderer(new LightBlueColorTable()) { RoundedEdges = false };
        strip.BackColor = Color.FromArgb(239, 248, 253);
    }
}
