/*
 * Lists users in a grid and edits one user at a time in a form, alongside one checkbox per menu
 * slug built from Session.Admin.MenuDefinitions. Double-clicking a row loads that user into the
 * form. New clears the form and pre-ticks a small default set of menus. _id holds the user being
 * edited (0 for a new user), and _editingOwner locks the menu checkboxes and blocks saving. Save
 * sends the user, an optional password and the ticked slugs to Session.Admin.SaveUser, then on
 * success resets the form and reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using POS.Core.Entities;
using POS.Core.Models;

namespace DorneLor.Pages.Admin;

public partial class UsersPage
{
    /// <summary>
    /// A flattened grid row. ActiveText and MobileAppText turn the two flags into Yes/No text for
    /// display.
    /// </summary>
    public sealed class Row
    {
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        public string FullName { get; set; } = "";
        public string? Mobile { get; set; }
        public bool IsActive { get; set; }
        public bool AllowMobileApp { get; set; }
        public bool IsOwner { get; set; }
        public string ActiveText => IsActive ? "Yes" : "No";
        public string MobileAppText => AllowMobileApp ? "Yes" : "No";
    }

    /// <summary>
    /// Maps each menu slug to its checkbox, ignoring case. If a later definition has the same slug,
    /// it replaces the earlier entry, so only the last checkbox for that slug is read when saving.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _menuChecks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The id of the user in the form. Zero marks a new user; a double-click sets it from the
    /// selected row.
    /// </summary>
    private int _id;
    /// <summary>
    /// True while an owner row is loaded. New_Click and SetDefaultMenusForNewUser clear it.
    /// </summary>
    private bool _editingOwner;

    public UsersPage()
    {
        InitializeComponent();
        // The checkboxes must exist before any user is loaded, because LoadMenuAccess and the
        // defaults loop over them.
        BuildMenuCheckboxes();
        Reload();
    }

    private void BuildMenuCheckboxes()
    {
        MenuPanel.Children.Clear();
        _menuChecks.Clear();

        var defs = Session.Admin.MenuDefinitions();
        string? lastModule = null;
        foreach (var def in defs)
        {
            // A module header is added each time ModuleKey differs from the previous definition.
            // Grouping therefore depends on the order of the definitions, and a module that
            // appears in two separate runs gets two headers.
            if (lastModule != def.ModuleKey)
            {
                lastModule = def.ModuleKey;
                MenuPanel.Children.Add(new TextBlock
                {
                    Text = lastModule,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new Thickness(0, 10, 0, 4),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110))
                });
            }

            var cb = new CheckBox
            {
                Content = def.Title,
                Tag = def.Slug,
                Margin = new Thickness(4, 2, 0, 2)
            };
            // Tag carries the slug so SetDefaultMenusForNewUser can test it without the
            // dictionary.
            _menuChecks[def.Slug] = cb;
            MenuPanel.Children.Add(cb);
        }
    }

    private void Reload()
    {
        // Each call builds a fresh list of rows and replaces the grid's source.
        Grid.ItemsSource = Session.Admin.Users().Select(u => new Row
        {
            UserId = u.UserId,
            UserName = u.UserName,
            FullName = u.FullName,
            Mobile = u.Mobile,
            IsActive = u.IsActive,
            AllowMobileApp = u.AllowMobileApp,
            IsOwner = u.IsOwner
        }).ToList();
    }

    private void LoadMenuAccess(int userId, bool isOwner)
    {
        _editingOwner = isOwner;
        // For the owner, every known slug counts as allowed without a lookup. Otherwise the stored
        // slugs for the user are used.
        var allowed = isOwner
            ? _menuChecks.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : Session.Admin.GetUserMenuSlugs(userId);

        foreach (var (slug, cb) in _menuChecks)
        {
            // Stored slugs with no matching checkbox are ignored. For the owner, the checkboxes
            // are also disabled so they cannot be unticked.
            cb.IsChecked = allowed.Contains(slug);
            cb.IsEnabled = !isOwner;
        }

        MenuHintText.Text = isOwner
            ? "Owner has full menu access (cannot be limited)."
            : "Tick each menu this user can open.";
    }

    private void SetDefaultMenusForNewUser()
    {
        _editingOwner = false;
        foreach (var cb in _menuChecks.Values)
        {
            cb.IsEnabled = true;
            // Only these three slugs start ticked. Any of them missing from the definitions simply
            // ticks nothing.
            cb.IsChecked = cb.Tag as string is "dashboard" or "tailor-dashboard" or "sale";
        }

        MenuHintText.Text = "New user — choose menus, then Save User.";
    }

    private List<string> SelectedMenuSlugs()
        => _menuChecks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Resetting _id to 0 makes the next save create a new user.
        _id = 0;
        FullNameBox.Text = "";
        MobileBox.Text = "";
        PasswordBox.Password = "";
        ActiveBox.IsChecked = true;
        MobileAppBox.IsChecked = false;
        MessageText.Text = "";
        SetDefaultMenusForNewUser();
    }

    private void Grid_OnMouseDoubleClick(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is not Row row)
        {
            return;
        }

        _id = row.UserId;
        FullNameBox.Text = row.FullName;
        // The mobile box also serves as the username. When a user has no mobile, it shows the
        // UserName instead.
        MobileBox.Text = row.Mobile ?? row.UserName;
        // The password is never shown. Leaving it blank sends null to SaveUser.
        PasswordBox.Password = "";
        ActiveBox.IsChecked = row.IsActive;
        MobileAppBox.IsChecked = row.AllowMobileApp;
        LoadMenuAccess(row.UserId, row.IsOwner);
    }

    private void SelectAllMenus_Click(object sender, RoutedEventArgs e)
    {
        // The owner's menus cannot be changed, so this does nothing.
        if (_editingOwner) return;
        foreach (var cb in _menuChecks.Values)
        {
            cb.IsChecked = true;
        }
    }

    private void ClearMenus_Click(object sender, RoutedEventArgs e)
    {
        if (_editingOwner) return;
        foreach (var cb in _menuChecks.Values)
        {
            cb.IsChecked = false;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // This is checked before anything else, so no owner edit reaches SaveUser.
        if (_editingOwner)
        {
            MessageText.Text = "Owner account cannot be changed here.";
            MessageText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            return;
        }

        // UserName and Mobile both take the trimmed mobile text. FullName is kept untrimmed.
        var u = new User
        {
            UserId = _id,
            UserName = MobileBox.Text.Trim(),
            FullName = FullNameBox.Text,
            Mobile = MobileBox.Text.Trim(),
            IsActive = ActiveBox.IsChecked == true,
            AllowMobileApp = MobileAppBox.IsChecked == true
        };
        var password = PasswordBox.Password;
        var menus = SelectedMenuSlugs();
        // An empty selection is rejected before SaveUser is called.
        if (menus.Count == 0)
        {
            MessageText.Text = "Select at least one menu for this user.";
            MessageText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            return;
        }

        // A blank or whitespace-only password is passed as null. Any other text is passed exactly
        // as typed.
        var r = Session.Admin.SaveUser(u, string.IsNullOrWhiteSpace(password) ? null : password, menus);
        MessageText.Text = r.Message;
        MessageText.Foreground = new SolidColorBrush(r.Success
            ? System.Windows.Media.Color.FromRgb(15, 118, 110)
            : System.Windows.Media.Color.FromRgb(185, 28, 28));
        if (!r.Success) return;
        // After a successful save, the form is reset to a blank new user and the grid is reloaded
        // to show the change.
        New_Click(sender, e);
        Reload();
    }
}
