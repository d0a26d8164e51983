/*
 * Helpers for ComboBoxes bound to arbitrary item objects, which they read by property name through
 * reflection. FirstSelectableIndex skips the items IsPlaceholder flags.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DorneLor.Ui;

internal static class ComboSearchHelper
{
    public static bool IsPlaceholder(object? item)
    {
        if (item == null)
            return true;

        // Any of these names found as a public int property holding 0 marks a placeholder.
        // Properties of other types are ignored.
        foreach (var name in new[] { "ItemId", "Id", "SupplierId", "CustomerId" })
        {
            var prop = item.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop?.PropertyType == typeof(int) && prop.GetValue(item) is int id && id == 0)
                return true;
        }

        return false;
    }

    public static bool TextMatchesSelectedItem(ComboBox box)
    {
        var typed = (box.Text ?? "").Trim();
        if (typed.Length == 0 || box.SelectedItem == null)
            return false;

        foreach (var name in new[] { "Display", "SupplierName", "CustomerName", "Name" })
        {
            // Both sides are trimmed and compared ordinally, so a difference in case counts as a
            // mismatch.
            if (box.SelectedItem.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(box.SelectedItem) is string label &&
                string.Equals(typed, label.Trim(), StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static int FirstSelectableIndex(ComboBox box)
    {
        for (int i = 0; i < box.Items.Count; i++)
        {
            if (!IsPlaceholder(box.Items[i]))
                return i;
        }

        // If every item is a placeholder, the first one is still chosen; only an empty list gives
        // -1.
        return box.Items.Count > 0 ? 0 : -1;
    }
}
