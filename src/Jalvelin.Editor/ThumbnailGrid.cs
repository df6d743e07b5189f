/*
 * Draws a scrollable, wrapping grid of fixed-size cells, one per PakImage, each showing a shrunk
 * thumbnail and a five-digit index label, and keeps a multi-selection driven by mouse, modifier
 * keys and arrow keys. Selection lives in three linked fields: the set of selected indices, a
 * primary index, and an anchor. The primary index is reported, scrolled to and used by
 * double-click, while Shift-click and drag ranges extend from the anchor. Changes made through
 * clicks, drags, keys, SelectIndex and ActivateIndex repaint the affected cells, scroll the
 * primary into view and raise SelectedIndexChanged; SetImages resets selection without raising it.
 * Cell positions depend only on the client width, so ColumnCount is recomputed wherever a position
 * is needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed class ThumbnailGrid : ScrollableControl
{
    private const int CellWidth = 81;
    private const int CellHeight = 81;

    /// <summary>
    /// Null means no list is assigned; the grid then shows placeholderCount empty but selectable
    /// cells instead of nothing.
    /// </summary>
    private IList<PakImage>? images;
    /// <summary>
    /// Primary item, or -1 when nothing is primary.
    /// </summary>
    private int selectedIndex = -1;
    /// <summary>
    /// Fixed end of Shift-click and drag ranges; plain and Control clicks move it, while
    /// Shift-clicks and drags leave it, so repeated Shift-clicks re-range from the same cell.
    /// </summary>
    private int selectionAnchor = -1;
    private readonly HashSet<int> selectedIndices = new();
    private int placeholderCount = 6;
    /// <summary>
    /// Set only by a plain left click and cleared on mouse-up, so a drag range always grows from a
    /// fresh single selection.
    /// </summary>
    private bool draggingSelection;
    private int opacityPercent = 100;

    public event EventHandler? SelectedIndexChanged;
    public event EventHandler? ItemDoubleClick;

    public int SelectedIndex => selectedIndex;
    public IList<int> SelectedIndices
    {
        get
        {
            // A sorted copy gives callers ascending order and keeps the internal set out of their
            // reach.
            var result = new List<int>(selectedIndices);
            result.Sort();
            return result;
        }
    }

    public int OpacityPercent
    {
        get { return opacityPercent; }
        set
        {
            // Clamped, so 150 becomes 100 and -5 becomes 0; OnPaint turns it into an alpha
            // multiplier.
            opacityPercent = Math.Max(0, Math.Min(100, value));
            Invalidate();
        }
    }

    public ThumbnailGrid()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Color.White;
        TabStop = true;
        // The column count, and so every cell position, depends on the width, so a resize needs a
        // full repaint.
        ResizeRedraw = true;
    }

    public void SetImages(IList<PakImage>? value)
    {
        images = value;
        // Old indices mean nothing for a new list, so the selection is dropped here without
        // raising SelectedIndexChanged.
        selectedIndex = selectionAnchor = -1;
        selectedIndices.Clear();
        UpdateScrollArea();
        Invalidate();
    }

    public void SelectIndex(int index)
    {
        // With no list, placeholder cells are valid targets; any out-of-range index, including -1,
        // clears the selection.
        int count = images == null ? placeholderCount : images.Count;
        if (index < 0 || index >= count) index = -1;
        // Returns without raising the event when the primary is unchanged, even if other items are
        // also selected.
        if (selectedIndex == index) return;
        selectedIndices.Clear();
        if (index >= 0) selectedIndices.Add(index);
        int previousIndex = selectedIndex;
        selectedIndex = selectionAnchor = index;
        InvalidateIndex(previousIndex);
        InvalidateIndex(selectedIndex);
        EnsureVisible(selectedIndex);
        if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    }

    public void ActivateIndex(int index)
    {
        // Moves the primary within the current selection without changing the set or the anchor;
        // ignored for unselected items and when no list is assigned.
        if (images == null || index < 0 || index >= images.Count || !selectedIndices.Contains(index)) return;
        int previousIndex = selectedIndex;
        selectedIndex = index;
        InvalidateIndex(previousIndex);
        InvalidateIndex(index);
        EnsureVisible(index);
        if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    }

    public void EnsureVisible(int index)
    {
        if (index < 0) return;

        int columns = ColumnCount;
        int row = index / columns;
        // AutoScrollPosition reads back negative, so negating it gives the content offset at the
        // top of the view.
        int top = -AutoScrollPosition.Y;
        int bottom = top + ClientSize.Height;
        int itemTop = row * CellHeight;
        int itemBottom = itemTop + CellHeight;

        // Example: with 4 columns, index 21 is row 5 spanning 405 to 486; with the view at 0 and
        // 200 tall, the position becomes 286 so the row's bottom meets the view's bottom.
        if (itemTop < top)
            AutoScrollPosition = new Point(0, itemTop);
        else if (itemBottom > bottom)
            AutoScrollPosition = new Point(0, Math.Max(0, itemBottom - ClientSize.Height));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateScrollArea();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus lets arrow keys reach OnKeyDown after a click.
        Focus();
        int index = HitTest(e.Location);
        if (index < 0)
        {
            SelectIndex(-1);
            return;
        }

        if (e.Button == MouseButtons.Right)
        {
            // A right-click on an already selected item keeps the whole multi-selection.
            if (!selectedIndices.Contains(index)) SelectIndex(index);
            return;
        }

        if (e.Button != MouseButtons.Left) return;
        bool control = (ModifierKeys & Keys.Control) == Keys.Control;
        bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
        ApplyClickSelection(index, control, shift);
        draggingSelection = !control && !shift;
    }

    private void ApplyClickSelection(int index, bool control, bool shift)
    {
        int count = images == null ? placeholderCount : images.Count;
        if (index < 0 || index >= count) return;
        int previousPrimary = selectedIndex;

        if (shift)
        {
            // With no anchor yet, the range starts at the current primary, or at the clicked cell
            // if there is none.
            if (selectionAnchor < 0) selectionAnchor = previousPrimary >= 0 ? previousPrimary : index;
            // Control+Shift adds the range to the existing set; Shift alone replaces it.
            if (!control) selectedIndices.Clear();
            int start = Math.Min(selectionAnchor, index);
            int end = Math.Max(selectionAnchor, index);
            for (int i = start; i <= end; i++) selectedIndices.Add(i);
        }
        else if (control)
        {
            // HashSet.Add returns false for an item already present, so this toggles it.
            if (!selectedIndices.Add(index)) selectedIndices.Remove(index);
            selectionAnchor = index;
        }
        else
        {
            selectedIndices.Clear();
            selectedIndices.Add(index);
            selectionAnchor = index;
        }

        // The clicked item becomes primary if it is still selected; otherwise none, the old
        // primary, or the lowest selected index. Example: with set {2,3,4} and primary 4,
        // Control-clicking 4 removes it and the primary becomes 2.
        if (selectedIndices.Contains(index)) selectedIndex = index;
        else if (selectedIndices.Count == 0) selectedIndex = -1;
        else if (previousPrimary >= 0 && selectedIndices.Contains(previousPrimary)) selectedIndex = previousPrimary;
        else selectedIndex = FirstSelectedIndex();

        // A range can change many cells, so the whole control is repainted.
        Invalidate();
        EnsureVisible(selectedIndex);
        if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    }

    private int FirstSelectedIndex()
    {
        int first = int.MaxValue;
        foreach (int index in selectedIndices) if (index < first) first = index;
        return first == int.MaxValue ? -1 : first;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only a left-button drag that began with a plain click and has an anchor updates the
        // range.
        if (!draggingSelection || (e.Button & MouseButtons.Left) == 0 || selectionAnchor < 0) return;
        int index = HitTest(e.Location);
        if (index < 0) return;
        // The range from the anchor to the hovered cell replaces the set on every move, so
        // dragging back shrinks it.
        int start = Math.Min(selectionAnchor, index);
        int end = Math.Max(selectionAnchor, index);
        selectedIndices.Clear();
        for (int i = start; i <= end; i++) selectedIndices.Add(i);
        selectedIndex = index;
        Invalidate();
        EnsureVisible(index);
        if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        draggingSelection = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Acts on the current primary without hit-testing; a double-click on empty space has
        // already cleared the selection on mouse-down, so nothing fires.
        if (selectedIndex >= 0 && ItemDoubleClick != null) ItemDoubleClick(this, EventArgs.Empty);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Without this, arrow keys go to focus navigation and never reach OnKeyDown.
        return key is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        int index = selectedIndex;
        int columns = ColumnCount;
        // Placeholder cells count as zero here, so arrows select nothing when no list is assigned.
        int count = images == null ? 0 : images.Count;
        // Left and Right step by one and wrap across rows; Up and Down step by a whole row.
        if (e.KeyCode == Keys.Left) index--;
        else if (e.KeyCode == Keys.Right) index++;
        else if (e.KeyCode == Keys.Up) index -= columns;
        else if (e.KeyCode == Keys.Down) index += columns;
        else { base.OnKeyDown(e); return; }
        // Example: with 4 columns and 11 items, Down from 9 gives 13, clamped to 10; with nothing
        // selected (-1), Left gives -2, clamped to 0.
        if (count > 0) SelectIndex(Math.Max(0, Math.Min(count - 1, index)));
        e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // An empty list still draws one blank cell, and a null list draws the placeholders.
        int itemCount = images == null ? placeholderCount : Math.Max(1, images.Count);
        int columns = ColumnCount;
        Point scroll = AutoScrollPosition;
        // Only rows near the view are painted. Example: scrolled 170 down in a 200-tall view gives
        // rows 2 to 5; the cap at the row count and the break below skip cells past the last item.
        int firstVisibleRow = Math.Max(0, (-scroll.Y) / CellHeight);
        int lastVisibleRow = Math.Min(
            (itemCount + columns - 1) / columns,
            (-scroll.Y + ClientSize.Height + CellHeight - 1) / CellHeight);

        // Cells are laid out in content coordinates and shifted by the negative scroll offset.
        e.Graphics.TranslateTransform(scroll.X, scroll.Y);
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        using (var text = new SolidBrush(Color.Black))
        using (var selectedBrush = new SolidBrush(Color.FromArgb(252, 253, 254)))
        using (var border = new Pen(Color.FromArgb(238, 240, 242)))
        using (var selectedPen = new Pen(Color.FromArgb(220, 55, 65)))
        using (var attributes = new ImageAttributes())
        {
            var matrix = new ColorMatrix();
            // Matrix33 scales each pixel's alpha, so 40 percent draws thumbnails at 0.4 opacity
            // over the cell fill.
            matrix.Matrix33 = opacityPercent / 100.0F;
            attributes.SetColorMatrix(matrix);

            for (int row = firstVisibleRow; row <= lastVisibleRow; row++)
            for (int column = 0; column < columns; column++)
            {
                int index = row * columns + column;
                if (index >= itemCount) break;
                var cell = new Rectangle(column * CellWidth, row * CellHeight, CellWidth, CellHeight);
                bool selected = selectedIndices.Contains(index);
                e.Graphics.FillRectangle(selected ? selectedBrush : Brushes.White, cell);
                // DrawRectangle covers width plus one pixels, so one pixel less keeps the outline
                // inside the cell.
                e.Graphics.DrawRectangle(selected ? selectedPen : border, cell.X, cell.Y, cell.Width - 1, cell.Height - 1);
                if (images != null && index < images.Count)
                {
                    // Unlike the Bitmap property, this read does not mark the image as edited.
                    var image = images[index].GetBitmapForRead();
                    if (image != null)
                    {
                        // The scale is capped at 1, so small images are never enlarged. Example:
                        // Font.Height 13 leaves 64 pixels, and a 200x100 image scales by
                        // min(78/200, 64/100) = 0.39 to 78x39.
                        int thumbnailHeight = CellHeight - Font.Height - 4;
                        float scale = Math.Min(1F, Math.Min(
                            (float)(CellWidth - 3) / image.Width,
                            (float)thumbnailHeight / image.Height));
                        int width = Math.Max(1, (int)(image.Width * scale));
                        int height = Math.Max(1, (int)(image.Height * scale));
                        e.Graphics.DrawImage(
                            image,
                            new Rectangle(cell.X + 1, cell.Y + 1, width, height),
                            0, 0, image.Width, image.Height,
                            GraphicsUnit.Pixel,
                            attributes);
                    }
                    // The label is drawn even when no bitmap loaded; index 7 prints as 00007.
                    e.Graphics.DrawString(
                        index.ToString("D5"),
                        Font,
                        text,
                        cell.X + 1f,
                        cell.Bottom - Font.Height - 2f);
                }
            }
        }
    }

    /// <summary>
    /// One pixel is held back before dividing, so a 325-wide client fits 4 columns but a 324-wide
    /// client fits 3; the result is never below 1.
    /// </summary>
    private int ColumnCount => Math.Max(1, Math.Max(1, ClientSize.Width - 1) / CellWidth);

    private int HitTest(Point location)
    {
        int scrolledX = location.X - AutoScrollPosition.X;
        int scrolledY = location.Y - AutoScrollPosition.Y;
        // Points right of the last column belong to no cell rather than wrapping into the next
        // row.
        if (scrolledX < 0 || scrolledY < 0 || scrolledX / CellWidth >= ColumnCount) return -1;
        int index = (scrolledY / CellHeight) * ColumnCount + (scrolledX / CellWidth);
        int count = images == null ? placeholderCount : images.Count;
        return index >= 0 && index < count ? index : -1;
    }

    private void UpdateScrollArea()
    {
        int itemCount = images == null ? placeholderCount : Math.Max(1, images.Count);
        // Ceiling division; the zero width keeps horizontal scrolling off.
        int rows = (itemCount + ColumnCount - 1) / ColumnCount;
        AutoScrollMinSize = new Size(0, rows * CellHeight);
        Invalidate();
    }

    private void InvalidateIndex(int index)
    {
        if (index < 0) return;
        int columns = ColumnCount;
        // Adding the negative scroll offset converts the content position to client coordinates
        // for Invalidate.
        var rectangle = new Rectangle(
            (index % columns) * CellWidth + AutoScrollPosition.X,
            (index / columns) * CellHeight + AutoScrollPosition.Y,
            CellWidth, CellHeight);
        Invalidate(rectangle);
    }
}
