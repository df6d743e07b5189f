/*
 * Builds the editor's toolbars, drop-down menus and thumbnail context menu, wiring every item to
 * actions of the main form, and draws each toolbar icon at runtime with GDI+ instead of loading
 * image files. Buttons go to `toolbar` or `leftToolbar` and take their tooltips from `ToolbarTip`.
 * Icons come from `MakeIcon`, which relies on the `DrawDocument` and `DrawFolder` shape helpers.
 * The context menu's enabled states are recomputed on every opening from `pak`, `SelectedIndex`
 * and the thumbnail selection. Recent-file and recent-folder submenus are rebuilt each time their
 * drop-downs open.
 */
using System.Drawing.Drawing2D;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Adds a drop-down button with no click action of its own, sized 64x83 rather than the 60x68
    /// of plain buttons. Nothing here sets `Enabled`, so every entry calls its handler whatever the
    /// current selection or open file; any checks must happen inside those handlers.
    /// </summary>
    private void AddMoreButton()
    {
        ToolStripDropDownButton moreButton = new("更多功能", MakeIcon(IconKind.More))
        {
            AutoSize = false,
            Size = new(64, 83),
            TextImageRelation = TextImageRelation.ImageAboveText,
            ImageScaling = ToolStripItemImageScaling.None,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            AutoToolTip = false,
            ToolTipText = ToolbarTip("更多功能")
        };
        moreButton.DropDownItems.Add("导入单张图片...", null, (_, _) => AddOneImage());
        moreButton.DropDownItems.Add("导出当前图片...", null, (_, _) => ExportImage());
        moreButton.DropDownItems.Add("一键导出全部图片...", null, (_, _) => OneClickExport());
        moreButton.DropDownItems.Add("保存所选为 GIF 动画...", null, (_, _) => SaveSelectedAnimation());
        moreButton.DropDownItems.Add(new ToolStripSeparator());
        // The flag passed to `InsertEmptyImages` is the only difference between inserting at the
        // current position (false) and appending at the end (true); the context menu pairs them
        // the same way.
        moreButton.DropDownItems.Add("插入空图片...", null, (_, _) => InsertEmptyImages(false));
        moreButton.DropDownItems.Add("尾部添加空图片...", null, (_, _) => InsertEmptyImages(true));
        moreButton.DropDownItems.Add("所选图片替换为空图片", null, (_, _) => ReplaceSelectedWithEmpty());
        moreButton.DropDownItems.Add("资源合成...", null, (_, _) => ComposePakFiles());
        moreButton.DropDownItems.Add("资源优化...", null, (_, _) => OptimizeResources());
        moreButton.DropDownItems.Add(new ToolStripSeparator());
        moreButton.DropDownItems.Add("导入 PAK 密码文件...", null, (_, _) => ImportPasswordFile());
        moreButton.DropDownItems.Add("导出 PAK 密码文件...", null, (_, _) => ExportPasswordFile());
        // The argument to `Save` alone separates saving in place (false) from "save as" (true).
        moreButton.DropDownItems.Add("保存当前 PAK", null, (_, _) => Save(false));
        moreButton.DropDownItems.Add("另存为...", null, (_, _) => Save(true));
        moreButton.DropDownItems.Add(new ToolStripSeparator());
        // `SelectRelative` receives a step, -1 for the previous image and +1 for the next.
        moreButton.DropDownItems.Add("上一张", null, (_, _) => SelectRelative(-1));
        moreButton.DropDownItems.Add("下一张", null, (_, _) => SelectRelative(1));
        // `FlipSelected(false)` backs the horizontal-flip entry and `FlipSelected(true)` the
        // vertical one.
        moreButton.DropDownItems.Add("水平翻转", null, (_, _) => FlipSelected(false));
        moreButton.DropDownItems.Add("垂直翻转", null, (_, _) => FlipSelected(true));
        toolbar.Items.Add(moreButton);
    }

    /// <summary>
    /// The menu is built once. Its items are captured by the `Opening` closure below, so their
    /// `Enabled` flags are reset every time the menu is about to show, not fixed at construction.
    /// </summary>
    private ContextMenuStrip BuildThumbnailContextMenu()
    {
        ContextMenuStrip menu = new();
        // The `&` letters in the captions are access keys. Several keys repeat (`&I`, `&A`, `&P`)
        // at different menu levels.
        ToolStripMenuItem insertEmpty = new("插入空图片(&E)");
        insertEmpty.DropDownItems.Add("当前位置插入(&I)...", null, (_, _) => InsertEmptyImages(false));
        insertEmpty.DropDownItems.Add("尾部添加(&P)...", null, (_, _) => InsertEmptyImages(true));
        insertEmpty.DropDownItems.Add("所选图片替换为空图片", null, (_, _) => ReplaceSelectedWithEmpty());
        ToolStripMenuItem singleExport = new("单张导出(&I)", null, (_, _) => ExportImage());
        ToolStripMenuItem singleImport = new("单张导入(&A)");
        singleImport.DropDownItems.Add("打开单张导入表单...", null, (_, _) => AddOneImage());
        ToolStripMenuItem singleDelete = new("单张删除(&D)");
        singleDelete.DropDownItems.Add("打开删除表单...", null, (_, _) => DeleteImage());
        singleDelete.DropDownItems.Add("彻底删除当前图片", null, (_, _) => DeleteCurrentDirect(false));
        singleDelete.DropDownItems.Add("替换为空图片", null, (_, _) => DeleteCurrentDirect(true));
        ToolStripMenuItem singleOptimize = new("单张优化(&O)", null, (_, _) => OptimizeSelectedImages());
        // Batch export calls `ExportAll`, and batch delete opens the same `DeleteImage` form that
        // the single-delete submenu offers.
        ToolStripMenuItem batchExport = new("批量导出选中(&S)", null, (_, _) => ExportAll());
        ToolStripMenuItem batchReplace = new("批量替换选中(&R)", null, (_, _) => ReplaceSelectedFromFiles());
        ToolStripMenuItem batchDelete = new("批量删除选中(&C)", null, (_, _) => DeleteImage());
        ToolStripMenuItem batchCoordinates = new("批量调整坐标(&V)", null, (_, _) => EditCoordinates());
        ToolStripMenuItem batchOptimize = new("批量优化选中(&A)", null, (_, _) => OptimizeSelectedImages());
        ToolStripMenuItem play = new("选中播放动画(&P)", null, (_, _) => StartSelectedAnimation());
        ToolStripMenuItem gif = new("生成 GIF 动画(&G)", null, (_, _) => SaveSelectedAnimation());
        menu.Items.Add(insertEmpty);
        menu.Items.Add(singleExport);
        menu.Items.Add(singleImport);
        menu.Items.Add(singleDelete);
        menu.Items.Add(singleOptimize);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(batchExport);
        menu.Items.Add(batchReplace);
        menu.Items.Add(batchDelete);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(batchCoordinates);
        menu.Items.Add(batchOptimize);
        menu.Items.Add(play);
        menu.Items.Add(gif);
        menu.Opening += (_, _) =>
        {
            // A new renderer is created on each opening so the menu follows whatever
            // `currentTheme` holds at that moment, not the theme at build time.
            menu.Renderer = new ToolStripProfessionalRenderer(new LightBlueColorTable(currentTheme))
            {
                RoundedEdges = false
            };
            int selected = thumbnails.SelectedIndices.Count;
            // `hasCurrent` needs both an open `pak` and a non-negative `SelectedIndex`. Because
            // `&&` short-circuits, the `pak!` access on the next line and the `GetBitmapForRead`
            // call run only when this is true.
            bool hasCurrent = pak is not null && SelectedIndex >= 0;
            // A current image whose `GetBitmapForRead` returns null disables single export and
            // single optimize, while single delete stays available.
            bool hasCurrentBitmap = hasCurrent && pak!.Images[SelectedIndex].GetBitmapForRead() is not null;
            bool hasSingle = selected == 1;
            bool hasMultiple = selected > 1;
            // Example: with one thumbnail selected, the single items, batch replace and batch
            // optimize are enabled, and the other batch items, play and GIF are disabled. With
            // three selected, every single item is off and every batch item is on. Inserting empty
            // images needs only an open `pak`, even with nothing selected.
            insertEmpty.Enabled = pak is not null;
            singleExport.Enabled = hasSingle && hasCurrentBitmap;
            singleImport.Enabled = hasSingle && pak is not null;
            singleDelete.Enabled = hasSingle && hasCurrent;
            singleOptimize.Enabled = hasSingle && hasCurrentBitmap;
            batchExport.Enabled = hasMultiple;
            batchReplace.Enabled = selected > 0;
            batchDelete.Enabled = hasMultiple;
            batchCoordinates.Enabled = hasMultiple;
            batchOptimize.Enabled = selected > 0;
            play.Enabled = hasMultiple;
            gif.Enabled = hasMultiple;
        };
        return menu;
    }

    /// <summary>
    /// Shortcut overload that always targets the main `toolbar`.
    /// </summary>
    private void AddButton(string text, IconKind icon, EventHandler click) => AddButton(toolbar, text, icon, click);

    private void AddButton(ToolStrip target, string text, IconKind icon, EventHandler click)
    {
        ToolStripButton button = new(text, MakeIcon(icon), click)
        {
            AutoSize = false,
            Size = new(text == "批量优化补丁" ? 84 : 60, 68),
            Margin = new(4, 0, 4, 0),
            TextImageRelation = TextImageRelation.ImageAboveText,
            TextAlign = ContentAlignment.MiddleCenter,
            ImageAlign = ContentAlignment.MiddleCenter,
            ImageScaling = ToolStripItemImageScaling.None,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            AutoToolTip = false,
            ToolTipText = ToolbarTip(text)
        };
        target.Items.Add(button);
    }

    /// <summary>
    /// Maps a button caption to a longer tooltip by exact string match. Any caption not listed, or
    /// one whose wording changes, falls through to `_` and shows the caption itself.
    /// </summary>
    private static string ToolbarTip(string text) => text switch
    {
        "新建" => "新建资源文件，并立即选择保存位置",
        "密码管理" => "导入、验证、分组、保存或导出资源文件密码",
        "批量改密" => "批量修改 PAK 文件密码，支持拖入文件或文件夹",
        "格式转换" => "批量转换 PAK、JPK、WIL/WIX、WZL/WZX 资源格式",
        "批量优化" => "裁剪透明边缘并自动修正图片坐标",
        "批量优化补丁" => "批量优化多个 PAK/WZL/JPK/HGE PDB/GOH ROM 补丁，裁剪透明边缘并自动修正图片坐标",
        "批量导入" => "批量导入图片、坐标或空图片",
        "批量导出" => "批量导出选定范围内的资源图片",
        "批量删除" => "批量删除图片或用空图片替代",
        "翻转" => "水平翻转当前选中的图片",
        "跳转" => "按图片编号快速跳转",
        "坐标调整" => "修改当前或多选图片的偏移坐标",
        "资源合成" => "将人物、武器、发型、翅膀和影子资源合成为新 PAK",
        "资源优化" => "按编号范围去除黑边、缩放图片并修正坐标",
        "更多功能" => "显示导入、导出、动画及其他资源操作",
        "关闭文件" => "关闭当前正在编辑的资源文件",
        _ => text
    };

    /// <summary>
    /// Creates the left-toolbar split button. Its main part runs `OpenPakBatch`, and its arrow
    /// shows the recent-file list.
    /// </summary>
    private void AddOpenButton()
    {
        fileButton = new("文件", MakeIcon(IconKind.File))
        {
            AutoSize = false,
            Size = new(60, 68),
            Margin = new(4, 0, 4, 0),
            TextImageRelation = TextImageRelation.ImageAboveText,
            TextAlign = ContentAlignment.MiddleCenter,
            ImageAlign = ContentAlignment.MiddleCenter,
            ImageScaling = ToolStripItemImageScaling.None,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            AutoToolTip = false,
            ToolTipText = "打开资源文件；右侧下拉菜单显示历史打开路径"
        };
        fileButton.ButtonClick += (_, _) => OpenPakBatch();
        // The recent-file menu is rebuilt on every drop-down opening so it reflects files opened
        // since the last rebuild.
        fileButton.DropDownOpening += (_, _) => RebuildRecentFileMenu();
        leftToolbar.Items.Add(fileButton);
        // A rebuild at creation also fills the submenu before the first opening. The folder button
        // below does not do this and fills its list only when the drop-down opens.
        RebuildRecentFileMenu();
    }

    private void AddFolderButton()
    {
        folderButton = new("文件夹", MakeIcon(IconKind.Folder))
        {
            AutoSize = false,
            Size = new(60, 68),
            Margin = new(4, 0, 4, 0),
            TextImageRelation = TextImageRelation.ImageAboveText,
            TextAlign = ContentAlignment.MiddleCenter,
            ImageAlign = ContentAlignment.MiddleCenter,
            ImageScaling = ToolStripItemImageScaling.None,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            AutoToolTip = false,
            ToolTipText = "打开包含 PAK 的文件夹；支持拖拽，右侧菜单显示最近记录"
        };
        folderButton.ButtonClick += (_, _) => OpenPakFolder();
        folderButton.DropDownOpening += (_, _) => RebuildRecentFolderMenu();
        leftToolbar.Items.Add(folderButton);
    }

    /// <summary>
    /// Returns a new 42x39 premultiplied-ARGB bitmap that the caller owns. The `using` statements
    /// dispose only the graphics, pens and brushes.
    /// </summary>
    private static Bitmap MakeIcon(IconKind kind)
    {
        Bitmap bitmap = new(42, 39, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        // Scaling by 1.5 lets every case draw in a logical space of about 28x26 units (42/1.5 by
        // 39/1.5). The 2-unit pens come out 3 pixels wide. The transform must be set before any
        // drawing for the shapes to land inside the bitmap.
        graphics.ScaleTransform(1.5f, 1.5f);
        // The blue is the default stroke colour, orange marks the optimize, import/export, delete
        // and batch-password icons, red is for close/exit, and grey is for the fallback.
        Color iconBlue = Color.FromArgb(18, 94, 151);
        Color accentOrange = Color.FromArgb(190, 83, 3);
        Color closeRed = Color.FromArgb(211, 48, 31);
        Color fallbackGray = Color.FromArgb(55, 77, 94);
        using Pen pen = new(iconBlue, 2) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using Pen accentPen = new(accentOrange, 2) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using Pen closePen = new(closeRed, 2) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using Pen fallbackPen = new(fallbackGray, 2) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        switch (kind)
        {
            case IconKind.New:
                DrawDocument(graphics, pen, 7, 2);
                graphics.DrawLine(pen, 14, 11, 14, 19);
                graphics.DrawLine(pen, 10, 15, 18, 15);
                break;
            case IconKind.File:
                DrawFolder(graphics, pen, 3, 5, 22, 16, false);
                break;
            case IconKind.Folder:
                DrawFolder(graphics, pen, 2, 5, 23, 16, true);
                break;
            case IconKind.Password:
                DrawDocument(graphics, pen, 6, 2);
                graphics.DrawEllipse(pen, 11, 8, 5, 5);
                graphics.DrawLine(pen, 13, 13, 13, 18);
                graphics.DrawLine(pen, 13, 16, 16, 16);
                break;
            case IconKind.PasswordBatch:
                DrawDocument(graphics, accentPen, 5, 2);
                graphics.DrawEllipse(accentPen, 10, 7, 7, 7);
                graphics.DrawLine(accentPen, 15, 13, 21, 19);
                graphics.DrawLine(accentPen, 18, 16, 20, 14);
                break;
            case IconKind.Format:
                graphics.DrawLine(pen, 4, 8, 22, 8);
                graphics.DrawLine(pen, 22, 8, 18, 4);
                graphics.DrawLine(pen, 22, 8, 18, 12);
                graphics.DrawLine(pen, 24, 16, 6, 16);
                graphics.DrawLine(pen, 6, 16, 10, 12);
                graphics.DrawLine(pen, 6, 16, 10, 20);
                break;
            case IconKind.Optimize:
                DrawDocument(graphics, accentPen, 4, 2);
                graphics.DrawEllipse(accentPen, 10, 8, 8, 8);
                graphics.DrawLine(accentPen, 17, 15, 23, 21);
                break;
            case IconKind.PatchOptimize:
                DrawDocument(graphics, pen, 2, 3);
                DrawDocument(graphics, accentPen, 8, 1);
                graphics.DrawLine(accentPen, 14, 17, 18, 13);
                graphics.DrawLine(accentPen, 18, 13, 21, 16);
                graphics.DrawLine(accentPen, 21, 16, 25, 10);
                break;
            case IconKind.Import:
            // All four import/export kinds share one drawing. The flag is true for both import
            // kinds, so Import and ImportMany look the same, as do Export and ExportMany.
            case IconKind.ImportMany:
            case IconKind.Export:
            case IconKind.ExportMany:
                DrawTrayArrow(graphics, accentPen, kind == IconKind.Import || kind == IconKind.ImportMany);
                break;
            case IconKind.Delete:
                graphics.DrawRectangle(accentPen, 8, 7, 12, 14);
                graphics.DrawLine(accentPen, 6, 6, 22, 6);
                graphics.DrawLine(accentPen, 11, 3, 17, 3);
                graphics.DrawLine(accentPen, 12, 10, 12, 18);
                graphics.DrawLine(accentPen, 16, 10, 16, 18);
                break;
            case IconKind.Flip:
                graphics.DrawLine(pen, 14, 3, 14, 21);
                graphics.DrawLine(pen, 4, 12, 11, 12);
                graphics.DrawLine(pen, 4, 12, 8, 8);
                graphics.DrawLine(pen, 4, 12, 8, 16);
                graphics.DrawLine(pen, 24, 12, 17, 12);
                graphics.DrawLine(pen, 24, 12, 20, 8);
                graphics.DrawLine(pen, 24, 12, 20, 16);
                break;
            case IconKind.Jump:
                graphics.DrawLine(pen, 4, 18, 19, 5);
                graphics.DrawLine(pen, 19, 5, 19, 12);
                graphics.DrawLine(pen, 19, 5, 12, 5);
                break;
            case IconKind.Coordinates:
                graphics.DrawEllipse(pen, 5, 3, 18, 18);
                graphics.DrawEllipse(pen, 10, 8, 8, 8);
                graphics.DrawLine(pen, 14, 1, 14, 7);
                graphics.DrawLine(pen, 14, 17, 14, 23);
                graphics.DrawLine(pen, 3, 12, 9, 12);
                graphics.DrawLine(pen, 19, 12, 25, 12);
                break;
            case IconKind.Compose:
                graphics.DrawRectangle(pen, 3, 4, 15, 14);
                graphics.DrawRectangle(pen, 10, 8, 15, 14);
                graphics.DrawLine(pen, 17, 13, 17, 20);
                graphics.DrawLine(pen, 13, 16, 21, 16);
                break;
            case IconKind.ResourceOptimize:
                DrawDocument(graphics, pen, 4, 2);
                graphics.DrawLine(pen, 10, 17, 14, 13);
                graphics.DrawLine(pen, 14, 13, 17, 16);
                graphics.DrawLine(pen, 17, 16, 23, 9);
                graphics.DrawLine(pen, 23, 9, 23, 14);
                graphics.DrawLine(pen, 23, 9, 18, 9);
                break;
            case IconKind.More:
                // Draws a 3x3 grid of dots at x and y in {7, 14, 21} x {5, 12, 19}. The -1 offset
                // centres each 3-unit dot on its grid point, and a brush is created and disposed
                // for each dot.
                for (int y = 5; y <= 19; y += 7)
                    for (int x = 7; x <= 21; x += 7)
                        using (SolidBrush dot = new(iconBlue))
                            graphics.FillEllipse(dot, x - 1, y - 1, 3, 3);
                break;
            case IconKind.CloseFile:
            case IconKind.Exit:
                DrawDocument(graphics, closePen, 5, 2);
                graphics.DrawLine(closePen, 13, 12, 21, 20);
                graphics.DrawLine(closePen, 21, 12, 13, 20);
                break;
            // Any kind without its own case, including ones added later, gets a plain grey
            // rectangle.
            default:
                graphics.DrawRectangle(fallbackPen, 5, 4, 18, 16);
                break;
        }

        return bitmap;
    }

    /// <summary>
    /// Outlines a 16x20 page whose top-right corner is cut diagonally, then draws the two fold
    /// lines. Example: `left` 7, `top` 2 gives a page from x 7 to 23 and y 2 to 22, with the fold
    /// square between x 17 and 23, y 2 and 8.
    /// </summary>
    private static void DrawDocument(Graphics graphics, Pen pen, int left, int top)
    {
        graphics.DrawPolygon(pen, [
            new Point(left, top), new Point(left + 10, top), new Point(left + 16, top + 6),
            new Point(left + 16, top + 20), new Point(left, top + 20)
        ]);
        graphics.DrawLine(pen, left + 10, top, left + 10, top + 6);
        graphics.DrawLine(pen, left + 10, top + 6, left + 16, top + 6);
    }

    /// <summary>
    /// Outlines a folder body with a tab along its top-left. `wideTab` widens the tab from 8 to 10
    /// units, and the right edge slants out by 2 units toward the bottom. Example for the File icon
    /// (3, 5, 22, 16, false): the points are (3,9), (11,9), (13,6), (23,6), (25,21), (3,21).
    /// </summary>
    private static void DrawFolder(Graphics graphics, Pen pen, int left, int top, int width, int height, bool wideTab)
    {
        int tabWidth = wideTab ? 10 : 8;
        graphics.DrawPolygon(pen, [
            new Point(left, top + 4), new Point(left + tabWidth, top + 4), new Point(left + tabWidth + 2, top + 1),
            new Point(left + width - 2, top + 1), new Point(left + width, top + height), new Point(left, top + height)
        ]);
    }
}
