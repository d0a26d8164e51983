/*
 * Gives every editable, enabled WPF ComboBox arrow-key navigation that opens the dropdown and
 * skips placeholder items, and lets Escape or Enter close an open dropdown. A global class handler
 * sends arrow keys to Move, which sets an attached flag on the box while it changes the selection.
 * ShouldSuppressTextFilter exposes that flag, and a dispatcher callback clears it once the
 * dropdown has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneLor.Ui;

namespace DorneLor.Ui;

public static class EditableComboBoxKeyboard
{
    /// <summary>
    /// Private attached flag that stays true from a keyboard move until the dropdown closes.
    /// </summary>
    private static readonly DependencyProperty SuppressTextFilterProperty =
        DependencyProperty.RegisterAttached("SuppressTextFilter", typeof(bool),
            typeof(EditableComboBoxKeyboard), new PropertyMetadata(false));

    /// <summary>
    /// Class handler for every ComboBox; the final true makes it run even for key events already
    /// marked handled. Each call adds another handler, so call it once.
    /// </summary>
    public static void Register() =>
        EventManager.RegisterClassHandler(
            typeof(ComboBox),
            UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown),
            true);

    public static bool ShouldSuppressTextFilter(ComboBox box) =>
        box.GetValue(SuppressTextFilterProperty) is true;

    private static void SetSuppressTextFilter(ComboBox box, bool value) =>
        box.SetValue(SuppressTextFilterProperty, value);

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox box || !box.IsEditable || !box.IsEnabled)
            return;

        switch (e.Key)
        {
            case Key.Down:
                Move(box, 1);
                e.Handled = true;
                break;
            case Key.Up:
                Move(box, -1);
                e.Handled = true;
                break;
            case Key.Escape when box.IsDropDownOpen:
                box.IsDropDownOpen = false;
                e.Handled = true;
                break;
            case Key.Enter when box.IsDropDownOpen:
                box.IsDropDownOpen = false;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// With no selection, Down lands on the first selectable index and Up on the last
    /// non-placeholder item. Placeholders are stepped over; if clamping lands on one, the selection
    /// stays as it was.
    /// </summary>
    private static void Move(ComboBox box, int delta)
    {
        if (box.Items.Count == 0) return;
        if (!box.IsDropDownOpen)
            box.IsDropDownOpen = true;

        var index = box.SelectedIndex;
        if (index < 0)
            index = delta > 0 ? ComboSearchHelper.FirstSelectableIndex(box) - 1 : box.Items.Count;

        var next = index + delta;
        while (next is >= 0 && next < box.Items.Count && ComboSearchHelper.IsPlaceholder(box.Items[next]))
            next += delta > 0 ? 1 : -1;

        // Clamping keeps the index in range when the scan runs past either end.
        next = Math.Clamp(next, 0, box.Items.Count - 1);
        if (ComboSearchHelper.IsPlaceholder(box.Items[next]))
            return;
        // The flag is set before SelectedIndex changes, so anything checking
        // ShouldSuppressTextFilter during the resulting text update sees true.
        SetSuppressTextFilter(box, true);
        box.SelectedIndex = next;
        ScrollSelected(box, next);
        ScheduleClearSuppress(box);
    }

    /// <summary>
    /// Re-queues itself at ApplicationIdle priority while the dropdown stays open, and clears the
    /// flag on the first idle pass after it closes.
    /// </summary>
    private static void ScheduleClearSuppress(ComboBox box) =>
        box.Dispatcher.BeginInvoke(() =>
        {
            if (!box.IsDropDownOpen)
            {
                SetSuppressTextFilter(box, false);
                return;
            }

            ScheduleClearSuppress(box);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    private static void ScrollSelected(ComboBox box, int index)
    {
        if (index < 0 || index >= box.Items.Count) return;
        // Layout is forced so the item container exists before ContainerFromIndex asks for it.
        box.UpdateLayout();
        if (box.ItemContainerGenerator.ContainerFromIndex(index) is ComboBoxItem item)
            item.BringIntoView();
    }
}
