/*
 * Extends CheckedListBox so single items can be disabled. A set of disabled item indices is
 * consulted by the check, mouse, keyboard and selection overrides, so a disabled item cannot be
 * checked, selected or toggled with Space. After each native paint the control redraws disabled
 * items itself in grey. Scroll and wheel messages queue a full repaint so that overlay comes back.
 * Because the set stores positions rather than items, items should be cleared only through Clear
 * or ClearAll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CertInstaller;

public class AdvancedCheckedListBox : CheckedListBox
{
    /// <summary>
    /// Stores positions, not items, so it matches the list only while items are appended at the
    /// end; indices at or past Items.Count are skipped when drawing.
    /// </summary>
    private HashSet<int> _disabledItems = new HashSet<int>();
    private const int WM_PAINT = 0x000F;
    private const int WM_VSCROLL = 0x0115;
    private const int WM_HSCROLL = 0x0114;
    private const int WM_MOUSEWHEEL = 0x020A;

    public AdvancedCheckedListBox()
    {
        // With CheckOnClick a single click toggles an item, so the guards below are what keep
        // disabled items from changing.
        this.CheckOnClick = true;
    }

    public int AddItem(object item, bool enabled = true)
    {
        int index = this.Items.Add(item);

        if (!enabled)
        {
            _disabledItems.Add(index);
        }

        Invalidate();
        return index;
    }

    public int AddItem(object item, bool isChecked, bool enabled)
    {
        int index = this.Items.Add(item, isChecked);

        if (!enabled)
        {
            // The check is cleared before the index joins the disabled set, because once it is in
            // the set OnItemCheck would revert this SetItemChecked call.
            if (isChecked)
            {
                this.SetItemChecked(index, false);
            }
            _disabledItems.Add(index);
        }

        Invalidate();
        return index;
    }

    public void Clear()
    {
        this.Items.Clear();
        _disabledItems.Clear();
        Invalidate();
    }

    /// <summary>
    /// An out-of-range index throws before the try, and any failure inside it is swallowed.
    /// Disabling unchecks first, for the same ordering reason as in AddItem, then drops a selection
    /// resting on the item.
    /// </summary>
    public void SetItemEnabled(int index, bool enabled)
    {
        if (index < 0 || index >= this.Items.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        try
        {
            if (enabled)
            {
                _disabledItems.Remove(index);
            }
            else
            {
                if (this.GetItemChecked(index))
                {
                    this.SetItemChecked(index, false);
                }

                _disabledItems.Add(index);

                if (this.SelectedIndex == index)
                {
                    this.SelectedIndex = -1;
                }
            }

            Invalidate(this.GetItemRectangle(index));
        }
        catch 
        { }
        
    }

    public bool GetItemEnabled(int index)
    {
        if (index < 0 || index >= this.Items.Count)
            return false;

        return !_disabledItems.Contains(index);
    }

    protected override void OnItemCheck(ItemCheckEventArgs ice)
    {
        // Putting NewValue back to CurrentValue cancels the change from any source, whether a
        // click, Space or SetItemChecked. Skipping base means ItemCheck subscribers never see it.
        if (_disabledItems.Contains(ice.Index))
        {
            ice.NewValue = ice.CurrentValue;
            return;
        }

        base.OnItemCheck(ice);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        int index = this.IndexFromPoint(e.Location);
        // Skipping base keeps MouseDown subscribers, such as a right-click handler, from running
        // for a press on a disabled item.
        if (index != -1 && _disabledItems.Contains(index))
        {
            this.SelectedIndex = -1;
            return;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        int index = this.IndexFromPoint(e.Location);
        if (index != -1 && _disabledItems.Contains(index))
        {
            // جلوگیری از کلیک در عین حال نگه داشتن دکمه ماوس
            this.SelectedIndex = -1;
            return;
        }
        base.OnMouseUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space toggles the selected item's check, so it is swallowed only when that item is
        // disabled.
        if (this.SelectedIndex >= 0 && _disabledItems.Contains(this.SelectedIndex))
        {
            if (e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        // Setting -1 re-enters this method with -1, which reaches base, so subscribers see the
        // cleared selection rather than the disabled index.
        if (this.SelectedIndex >= 0 && _disabledItems.Contains(this.SelectedIndex))
        {
            this.SelectedIndex = -1;
            return;
        }
        base.OnSelectedIndexChanged(e);
    }

    protected override void WndProc(ref Message m)
    {
        int msg = m.Msg;
        // Base runs first so the grey rendering lands on top of the native one instead of being
        // painted over.
        base.WndProc(ref m);

        if (msg == WM_PAINT)
        {
            DrawDisabledItems();
        }
        else if (msg == WM_VSCROLL || msg == WM_HSCROLL ||
                 msg == WM_MOUSEWHEEL)
        {
            // BeginInvoke defers this until scrolling has finished; Invalidate plus Update repaint
            // the whole list before the overlay is drawn again.
            this.BeginInvoke(new Action(() =>
            {
                Invalidate();
                Update();
                DrawDisabledItems();
            }));
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        this.BeginInvoke(new Action(() =>
        {
            Invalidate();
        }));
    }

    /// <summary>
    /// Paints straight onto the screen with CreateGraphics, outside the paint cycle, which is why
    /// it must follow every repaint. With a client height of 508, an item whose Top is 510 or whose
    /// Bottom is 0 is skipped.
    /// </summary>
    private void DrawDisabledItems()
    {
        if (_disabledItems.Count == 0) return;

        using (Graphics g = this.CreateGraphics())
        {
            foreach (int index in _disabledItems)
            {
                if (index < 0 || index >= this.Items.Count)
                    continue;

                Rectangle rect;
                try
                {
                    rect = this.GetItemRectangle(index);
                }
                catch
                {
                    continue;
                }

                if (rect.Bottom <= 0 || rect.Top >= this.ClientSize.Height)
                    continue;

                DrawDisabledItem(g, index, rect);
            }
        }
    }
    private void DrawDisabledItem(Graphics g, int index, Rectangle rect)
    {
        using (var backgroundBrush = new SolidBrush(BackColor))
        {
            g.FillRectangle(backgroundBrush, rect);
        }

        // The box sits 2 pixels from the left and is centred vertically: for an 18-pixel row its
        // top is rect.Top + (18 - 13) / 2 = rect.Top + 2.
        int checkSize = 13;
        var checkRect = new Rectangle(rect.Left + 2,
            rect.Top + (rect.Height - checkSize) / 2,
            checkSize, checkSize);

        ButtonState state = ButtonState.Inactive;
        if (GetItemChecked(index))
            state |= ButtonState.Checked;

        ControlPaint.DrawCheckBox(g, checkRect, state);

        string text = GetItemText(Items[index]);
        // Text starts 4 pixels past the box. NoPrefix keeps an ampersand literal and EndEllipsis
        // trims overflowing names.
        var textRect = new Rectangle(checkRect.Right + 4, rect.Top,
            rect.Width - checkRect.Width - 8, rect.Height);
        TextRenderer.DrawText(g, text, Font, textRect,
            SystemColors.GrayText, BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    public void ClearDisabledItems()
    {
        _disabledItems.Clear();
        Invalidate();
    }

    public void ClearAll()
    {
        _disabledItems.Clear();
        this.Items.Clear();
        Invalidate();
    }
}
