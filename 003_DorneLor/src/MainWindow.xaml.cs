/*
 * Main shell window of the point-of-sale app. It builds a top row of module radio buttons and a
 * sidebar of page radio buttons from AppNav. Most navigation goes through Open, which updates
 * _module and _slug, rebuilds the sidebar when the module changes, and places the new page in
 * either a full-width host or a scrolling host. The _opening flag stops re-entry while SyncChecks
 * sets IsChecked, because that fires Checked handlers. Three dispatcher timers run background
 * work: the e-invoice schedule, cloud auto-upload and the LAN catalog pull. Work done off the UI
 * thread returns to it through Dispatcher.BeginInvoke.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using DorneLor.Nav;
using DorneLor.Pages.Admin;
using DorneLor.Pages.Sale;
using DorneLor.Ui;
using POS.Core.Entities;
using POS.Core.Enums;

namespace DorneLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The starting module and slug come from AppNav. The Loaded handler opens them, so both fields
    /// always hold the page currently shown.
    /// </summary>
    private string _module = AppNav.HomeModule();
    private string _slug = AppNav.HomeSlug();
    /// <summary>Latest open main shell.</summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Lets code outside the window reapply cloud-sync settings. When no shell is open, the call
    /// does nothing.
    /// </summary>
    public static void RequestCloudSyncTimerRefresh() => Instance?.ConfigureCloudSyncTimer();

    /// <summary>Reconfigure cloud sync and rebuild Admin pages when the Admin module is open.</summary>
    public void RefreshAdminModuleIfOpen()
    {
        ConfigureCloudSyncTimer();
        if (_module == "ADMIN")
        {
            RefreshPages();
        }
    }
    /// <summary>
    /// _opening is true only while a navigation method is running. _menuHidden records whether the
    /// sidebar column is collapsed.
    /// </summary>
    private bool _opening, _menuHidden;
    /// <summary>
    /// This is an int rather than a bool so Interlocked can swap it. It is 1 while a LAN catalog
    /// pull is running on a worker thread.
    /// </summary>
    private int _lanCatalogBusy;
    /// <summary>
    /// Set by Logout_Click so the Closing handler skips the exit confirmation.
    /// </summary>
    private bool _loggingOut;
    private readonly System.Windows.Threading.DispatcherTimer _einvoiceTimer = new()
    {
        Interval = TimeSpan.FromMinutes(1),
    };
    /// <summary>
    /// No interval is set here. ConfigureCloudSyncTimer sets it each time it starts the timer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _cloudSyncTimer = new();
    private readonly System.Windows.Threading.DispatcherTimer _lanCatalogTimer = new()
    {
        Interval = TimeSpan.FromSeconds(90),
    };

    public MainWindow()
    {
        // Instance is assigned before InitializeComponent, so static callers can reach the window
        // from then on.
        Instance = this;
        InitializeComponent();
        Closing += (_, e) =>
        {
            // The close is cancelled unless a logout is underway or the user confirms the exit.
            if (!_loggingOut && !CounterUiHelper.ConfirmExit(this))
            {
                e.Cancel = true;
            }
        };
        Closed += (_, _) =>
        {
            // All timers are stopped so no tick or background refresh runs against a closed
            // window.
            _einvoiceTimer.Stop();
            _cloudSyncTimer.Stop();
            _lanCatalogTimer.Stop();
            if (Instance == this)
            {
                Instance = null;
            }
        };
        Loaded += (_, _) =>
        {
            // The order matters: the theme and chrome come first, and the top buttons are built
            // before Open so SyncChecks can check them. Both hosts are still empty here, so Open's
            // same-page shortcut does not skip building the first page.
            WindowFit.WorkArea(this);
            ApplyUserTheme();
            RefreshChrome();
            BuildTopModules();
            BuildThemeSwatches();
            Open(_module, _slug);
            // Exceptions from the schedule are swallowed, so one failing run neither stops the
            // timer nor reaches the dispatcher.
            _einvoiceTimer.Tick += (_, _) =>
            {
                try
                {
                    Session.EInvoice.RunScheduleIfDue();
                }
                catch
                {
                }
            };
            _einvoiceTimer.Start();
            try
            {
                // Runs the schedule once right away instead of waiting for the first one-minute
                // tick.
                Session.EInvoice.RunScheduleIfDue();
            }
            catch
            {
            }
            // The tick handler is attached only once, here. Later calls to ConfigureCloudSyncTimer
            // only stop the timer or change its interval and restart it.
            _cloudSyncTimer.Tick += (_, _) => RunCloudSyncInBackground();
            // At startup the refresh is forced (forceAttempt true); the background sync passes
            // false.
            Session.Setup.RefreshOnlineSyncFromServer(forceAttempt: true);
            Session.RefreshSettings();
            ConfigureCloudSyncTimer();
            ConfigureLanCatalogTimer();
        };
    }

    /// <summary>
    /// The timer runs only in CounterClient mode. The handler is removed before it is added, so
    /// repeated calls never subscribe it twice.
    /// </summary>
    private void ConfigureLanCatalogTimer()
    {
        _lanCatalogTimer.Stop();
        if (Session.Config.SystemMode != SystemMode.CounterClient)
        {
            return;
        }

        _lanCatalogTimer.Tick -= LanCatalogTimer_Tick;
        _lanCatalogTimer.Tick += LanCatalogTimer_Tick;
        _lanCatalogTimer.Start();
    }

    private void LanCatalogTimer_Tick(object? sender, EventArgs e)
    {
        // Atomically changes 0 to 1. If the flag was already 1, the previous pull is still running
        // and this tick is skipped.
        if (Interlocked.CompareExchange(ref _lanCatalogBusy, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                CounterLanCatalog.PullFromServerIfCounter();
                CounterLanCatalog.EnsureLocalCounterIfCounter();
            }
            catch
            {
            }
            finally
            {
                // The flag is reset in finally, so a failed pull cannot leave it stuck at 1. The
                // reset happens before the UI refresh is queued.
                Interlocked.Exchange(ref _lanCatalogBusy, 0);
            }

            // Settings, chrome and pages touch WPF controls, so they must run on the dispatcher
            // thread.
            _ = Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    Session.RefreshSettings();
                    RefreshChrome();
                    // Only the SALE dashboard is rebuilt, so other open pages keep their state.
                    if (_module == "SALE" && _slug == "dashboard")
                    {
                        // The dashboard is built again too, so it shows the pulled data.
                        RefreshPages();
                        ShowPage(PageFactory.Create(_module, _slug));
                    }
                }
                catch
                {
                }
            });
        });
    }

    private void RunCloudSyncInBackground()
    {
        // The SyncService gate stops overlapping uploads. Every successful begin is paired with
        // EndBackgroundUpload in the finally block below.
        if (!POS.Data.Services.SyncService.TryBeginBackgroundUpload())
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                Session.Setup.RefreshOnlineSyncFromServer(forceAttempt: false);
                Session.RefreshSettings();
                // If the license no longer allows online sync, the UI thread reconfigures the
                // timer, which stops it, and rebuilds the Admin pages if they are open. The return
                // still runs the finally block, which releases the upload gate.
                if (!Session.Config.LicenseOnlineSyncEnabled)
                {
                    _ = Dispatcher.BeginInvoke(() =>
                    {
                        ConfigureCloudSyncTimer();
                        if (_module == "ADMIN")
                        {
                            RefreshPages();
                        }
                    });
                    return;
                }

                Session.CloudSync.TryAutoUpload(Session.Config);
            }
            catch
            {
            }
            finally
            {
                POS.Data.Services.SyncService.EndBackgroundUpload();
            }
        });
    }

    private void RefreshChrome()
    {
        // A blank or whitespace shop name falls back to "My shop". The window title reuses the
        // same text.
        ShopTitle.Text = string.IsNullOrWhiteSpace(Session.Company.ShopName) ? "My shop" : Session.Company.ShopName;
        LicenseBar.Text = Session.LicenseBar();
        AppVersionBar.Text = AppVersion.DisplayShort();
        ProfileNameText.Text = Session.CurrentUser?.FullName ?? "Guest";
        Title = $"{ShopTitle.Text} — DorneLor";
        LoadProfilePhoto();
    }

    private void LoadProfilePhoto()
    {
        byte[]? photo = Session.CurrentUser?.Photo;
        if (photo is { Length: > 0 })
        {
            try
            {
                // OnLoad caching makes EndInit read the whole stream, so the MemoryStream can be
                // disposed afterwards. Freeze makes the image immutable.
                var image = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(photo))
                {
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    image.Freeze();
                    ProfileBrush.ImageSource = image;
                    ProfileImage.Visibility = Visibility.Visible;
                    ProfileInitial.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch
            {
            }
        }
        // Reached when there is no photo or decoding threw. In both cases the initial letter is
        // shown instead.
        ProfileBrush.ImageSource = null;
        ProfileImage.Visibility = Visibility.Collapsed;
        ProfileInitial.Visibility = Visibility.Visible;
        var name = Session.CurrentUser?.FullName ?? "U";
        // For example, a FullName of " ana " gives "A". A whitespace-only name or no user gives
        // "U".
        ProfileInitial.Text = name.Trim().Length > 0 ? name.Trim()[..1].ToUpperInvariant() : "U";
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // F8 jumps to the paid field of the sale page; tailor users don't get this. When an owned
        // dialog is visible, the key is passed on to it instead.
        if (e.Key == Key.F8 && !Session.IsTailor)
        {
            if (OwnedWindows.OfType<Window>().Any(x => x.IsVisible))
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            e.Handled = true;
            if (FillHost.Content is SalePosPage sale)
            {
                sale.FocusPaid();
            }
            else
            {
                Open("SALE", "sale");
                // Focusing is queued on the dispatcher so it runs after the current key handling
                // finishes. If Open was refused, the content is not a SalePosPage and nothing
                // happens.
                Dispatcher.BeginInvoke(() => (FillHost.Content as SalePosPage)?.FocusPaid());
            }
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    private void BuildTopModules()
    {
        TopModulePanel.Children.Clear();
        // The POS Sale button is tagged "pos-sale". SyncChecks uses that tag to check it only
        // while the sale page is open.
        if (!Session.IsTailor && Session.CanAccessMenu("sale"))
        {
            var sale = TopButton("POS Sale", "pos-sale");
            sale.Checked += (_, _) =>
            {
                if (_opening)
                {
                    return;
                }
                Open("SALE", "sale");
            };
            TopModulePanel.Children.Add(sale);
        }
        foreach (var module in AppNav.ModuleKeys())
        {
            // Modules with no visible pages get no button at all.
            if (!AppNav.Visible(module).Any())
            {
                continue;
            }
            var moduleName = module;
            var radio = TopButton(moduleName, moduleName);
            radio.Checked += (_, _) =>
            {
                // The handler ignores checks made during navigation and clicks on the module
                // already open. The exception is coming from the sale page: there, clicking the
                // module returns to one of its pages.
                if (_opening || (moduleName == _module && _slug != "sale"))
                {
                    return;
                }
                // Prefers the first visible page that isn't the sale page, and falls back to any
                // visible page.
                var first = AppNav.Visible(moduleName).FirstOrDefault(x => x.Slug != "sale") ?? AppNav.Visible(moduleName).FirstOrDefault();
                if (first is not null)
                {
                    Open(moduleName, first.Slug);
                }
            };
            TopModulePanel.Children.Add(radio);
        }
    }

    /// <summary>
    /// All top buttons share one GroupName, so checking one unchecks the rest.
    /// </summary>
    private static RadioButton TopButton(string title, string tag) => new()
    {
        Content = title,
        GroupName = "TopModules",
        Style = (Style)Application.Current.FindResource("TopModButton"),
        Tag = tag,
    };

    private void BuildPages(string module)
    {
        PagePanel.Children.Clear();
        foreach (var page in AppNav.Visible(module))
        {
            var slug = page.Slug;
            var radio = new RadioButton
            {
                Content = page.Title,
                GroupName = "Pages",
                Style = (Style)FindResource("SidebarPageButton"),
                Tag = slug,
            };
            // The handler ignores checks made while Open runs or by SyncChecks, where the slug
            // already matches the current page.
            radio.Checked += (_, _) => { if (!_opening && slug != _slug) Open(module, slug); };
            PagePanel.Children.Add(radio);
        }
    }

    /// <summary>
    /// Rebuilds the sidebar for the current module and rechecks the buttons without reopening the
    /// page. This picks up changed page visibility.
    /// </summary>
    public void RefreshPages()
    {
        BuildPages(_module);
        SyncChecks();
    }

    public void Open(string module, string slug)
    {
        if (_opening)
        {
            return;
        }

        // Access is checked on the slug alone, before any state changes.
        if (!Session.CanAccessMenu(slug))
        {
            Dialogs.Warn("You do not have access to this page.");
            return;
        }

        // The page requested is already showing, so only the checks and the sidebar are refreshed.
        // The empty-host test means the very first Open still builds a page.
        if (_module == module && _slug == slug && (PageHost.Content is not null || FillHost.Content is not null))
        {
            SyncChecks();
            ApplySidebar();
            return;
        }
        _opening = true;
        try
        {
            // Opening the sale page hides the menu, and leaving it shows the menu again. Moving
            // between other pages keeps the user's toggle.
            var wasFocused = _slug == "sale";
            var moduleChanged = _module != module;
            _module = module;
            _slug = slug;
            if (slug == "sale")
            {
                _menuHidden = true;
            }
            else if (wasFocused)
            {
                _menuHidden = false;
            }
            // The header shows the page title from AppNav, or the raw slug when that page isn't
            // listed.
            var title = AppNav.Pages(module).FirstOrDefault(x => x.Slug == slug);
            PageTitle.Text = title?.Title ?? slug;
            // The sidebar is rebuilt only when the module changes or the sidebar is still empty.
            if (moduleChanged || PagePanel.Children.Count == 0)
            {
                BuildPages(module);
            }
            SyncChecks();
            ShowPage(PageFactory.Create(module, slug));
            ApplySidebar();
            RefreshChrome();
        }
        finally
        {
            // Resetting in finally means an exception while creating the page cannot leave
            // navigation blocked for good.
            _opening = false;
        }
    }

    public void OpenHeldSale(int saleId)
    {
        Open("SALE", "sale");
        // The held sale loads after Open has placed the page. If access was denied, FillHost holds
        // no SalePosPage and the call is skipped.
        Dispatcher.BeginInvoke(() => (FillHost.Content as SalePosPage)?.LoadHeld(saleId));
    }

    /// <summary>Open Tailor delivery, optionally applying a status filter after the page loads.</summary>
    public void OpenTailorDelivery(string? statusFilter = null)
    {
        Open("TAILOR", "tailor-delivery");
        if (string.IsNullOrWhiteSpace(statusFilter))
        {
            return;
        }

        var filter = statusFilter;
        Dispatcher.BeginInvoke(() =>
        {
            // The type check makes the filter a no-op when Open was refused and another page
            // stayed in place.
            if (PageHost.Content is DorneLor.Pages.Tailor.TailorDeliveryPage page)
            {
                page.ApplyStatusFilter(filter);
            }
        });
    }

    public void OpenCollection(int customerId, int? tailorOrderId = null, decimal? amount = null)
    {
        // This method sets the state by hand instead of calling Open. It has no access check,
        // always rebuilds the ACCOUNTS sidebar, and passes the customer, order and amount straight
        // to AccountPage instead of going through PageFactory.
        _opening = true;
        try
        {
            _module = "ACCOUNTS";
            _slug = "collection";
            _menuHidden = false;
            PageTitle.Text = "Collection";
            BuildPages("ACCOUNTS");
            SyncChecks();
            ShowPage(new AccountPage("collection", customerId, tailorOrderId, amount));
            ApplySidebar();
            RefreshChrome();
        }
        finally
        {
            _opening = false;
        }
    }

    private void ShowPage(object page)
    {
        // Full-width pages go in FillHost, and the rest go in PageHost inside PageScroll. The
        // other host is set to null, so only one ever holds content, which Open's same-page test
        // relies on.
        var fullWidth = page is SalePosPage or Pages.Tailor.TailorOrderPage;
        FillHost.Content = fullWidth ? page : null;
        FillHost.Visibility = fullWidth ? Visibility.Visible : Visibility.Collapsed;
        PageScroll.Visibility = fullWidth ? Visibility.Collapsed : Visibility.Visible;
        PageHost.Content = fullWidth ? null : page;
        ApplyPageBanner();
    }

    private void HideMenu_Click(object sender, RoutedEventArgs e)
    {
        _menuHidden = !_menuHidden;
        ApplySidebar();
    }

    private void ApplySidebar()
    {
        // A width of 0 removes the 260-pixel sidebar column entirely, not just its content.
        SidebarCol.Width = _menuHidden ? new GridLength(0) : new GridLength(260);
        Sidebar.Visibility = _menuHidden ? Visibility.Collapsed : Visibility.Visible;
        ApplyPageBanner();
        HideMenuText.Text = _menuHidden ? "Show Menu" : "Hide Menu";
    }

    private void ApplyPageBanner()
    {
        // The tailor-order page shows no banner and gets tighter margins. Every other page shows
        // the banner while the menu is visible.
        var tailorOrderActive = _slug == "tailor-order";
        PageBanner.Visibility = !tailorOrderActive && !_menuHidden
            ? Visibility.Visible
            : Visibility.Collapsed;
        PageContentMargin.Margin = tailorOrderActive
            ? new Thickness(6, 2, 6, 2)
            : new Thickness(12);
    }

    private void SyncChecks()
    {
        foreach (var child in TopModulePanel.Children.OfType<RadioButton>())
        {
            var tag = child.Tag as string;
            // For example, with _slug "sale" only the pos-sale button is checked. With
            // ADMIN/"users", the ADMIN button is checked. The Checked handlers then see the
            // current state and do not navigate.
            child.IsChecked = tag == "pos-sale" ? _slug == "sale" : tag == _module && _slug != "sale";
        }
        foreach (var child in PagePanel.Children.OfType<RadioButton>())
        {
            child.IsChecked = Equals(child.Tag, _slug);
        }
    }

    private void Profile_Click(object sender, RoutedEventArgs e) => ProfilePopup.IsOpen = true;

    private void ChangePhoto_Click(object sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
        if (Session.CurrentUser is null)
        {
            return;
        }
        var picker = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
        };
        if (picker.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The user's photo in memory is replaced only after the save succeeds. A read or save
            // exception is shown as a warning.
            var data = System.IO.File.ReadAllBytes(picker.FileName);
            var result = Session.Admin.SaveOwnPhoto(Session.CurrentUser.UserId, data);
            if (!result.Success)
            {
                Dialogs.Warn(result.Message);
                return;
            }
            Session.CurrentUser.Photo = data;
            LoadProfilePhoto();
        }
        catch (Exception ex)
        {
            Dialogs.Warn(ex.Message);
        }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
        if (Session.CurrentUser is null)
        {
            return;
        }
        var input = PromptPassword();
        if (input is null)
        {
            return;
        }
        var result = Session.Admin.ChangeOwnPassword(Session.CurrentUser.UserId, input);
        if (result.Success)
        {
            // The stored password in memory is updated only on success, so the session matches
            // what was saved.
            Session.CurrentUser.LoginPassword = input;
        }
        if (result.Success)
        {
            Dialogs.Info(result.Message);
        }
        else
        {
            Dialogs.Warn(result.Message);
        }
    }

    private void BuildThemeSwatches()
    {
        ThemePanel.Children.Clear();
        foreach (var spec in AppTheme.All)
        {
            var id = spec.Id;
            Brush brush = new SolidColorBrush(spec.Primary);
            // The color-picker swatch shows a fixed gradient instead of a single theme color.
            if (spec.Picker)
            {
                var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
                gradient.GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromRgb(0x60, 0xA5, 0xFA), 0.0),
                    new GradientStop(Color.FromRgb(0xA7, 0x8B, 0xFA), 0.5),
                    new GradientStop(Color.FromRgb(0xFB, 0x92, 0x3C), 1.0),
                };
                brush = gradient;
            }
            var button = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(0),
                Background = brush,
                BorderBrush = spec.Dark ? Brushes.White : Brushes.Transparent,
                BorderThickness = spec.Dark ? new Thickness(2) : new Thickness(0),
                ToolTip = spec.Picker ? "Pick a color" : spec.Name,
                Tag = id,
            };
            button.Click += (_, _) =>
            {
                // The picker swatch opens the custom color dialog. Every other swatch applies its
                // own theme id.
                if (spec.Picker)
                {
                    PickCustomColor();
                    return;
                }
                ApplyTheme(id);
            };
            ThemePanel.Children.Add(button);
        }
    }

    private void PickCustomColor()
    {
        // The WinForms dialog starts on the current primary color. Colors are converted between
        // System.Drawing and WPF, and only RGB is kept.
        var current = AppTheme.Resolve(Session.CurrentUser?.Theme).Primary;
        var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }
        var rgb = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        ApplyTheme(AppTheme.CustomId(rgb));
    }

    private void ApplyTheme(string id)
    {
        // The theme is applied on screen first. It is saved to the user and stored on the session
        // user only when someone is logged in.
        AppTheme.Apply(id);
        ApplyBrandCard(id);
        var user = Session.CurrentUser;
        if (user is null)
        {
            return;
        }
        Session.Admin.SaveOwnTheme(user.UserId, id);
        user.Theme = id;
    }

    private void ApplyUserTheme()
    {
        // A null theme (no user, or none saved) is passed to Apply and Resolve as it is.
        var theme = Session.CurrentUser?.Theme;
        AppTheme.Apply(theme);
        ApplyBrandCard(theme);
    }

    // Dark themes get a near-black menu header; other themes get a darker shade of their primary color.
    private void ApplyBrandCard(string? id)
    {
        var spec = AppTheme.Resolve(id);
        var color = spec.Dark ? Color.FromRgb(0x0C, 0x0C, 0x0C) : Darken(spec.Primary);
        BrandCard.Background = new SolidColorBrush(color);
    }

    /// <summary>
    /// Each channel is scaled by 0.7 and truncated. For example, (100, 200, 50) becomes (70, 140,
    /// 35).
    /// </summary>
    private static Color Darken(Color color)
        => Color.FromRgb((byte)(color.R * 0.7), (byte)(color.G * 0.7), (byte)(color.B * 0.7));

    private string? PromptPassword()
    {
        var box = new PasswordBox { Margin = new Thickness(0, 8, 0, 12) };
        var ok = new Button { Content = "Save", Width = 80, HorizontalAlignment = HorizontalAlignment.Right };
        var label = new TextBlock { Text = "New password" };
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(label, Dock.Top);
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(label);
        panel.Children.Add(ok);
        panel.Children.Add(box);
        // The flag is set only by Save or Enter. Closing the window any other way makes the method
        // return null, while Save with an empty box returns an empty string.
        var result = false;
        var win = new Window
        {
            Title = "Change password",
            Width = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Style = (Style)FindResource("MaterialDesignWindow"),
            Content = panel,
        };
        ok.Click += (_, _) => { result = true; win.Close(); };
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = true; win.Close(); } };
        win.ShowDialog();
        return result ? box.Password : null;
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Do you want to logout?", "DorneLor", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Setting the flag before Logout stops the Closing handler from asking for exit
        // confirmation.
        _loggingOut = true;
        ((App)Application.Current).Logout(this);
    }

    internal void ConfigureCloudSyncTimer()
    {
        // The timer is always stopped first. It restarts only if license sync and auto-upload are
        // both enabled and the app isn't in CounterClient mode.
        _cloudSyncTimer.Stop();
        if (!Session.Config.LicenseOnlineSyncEnabled
            || !Session.Config.CloudAutoUploadEnabled
            || Session.Config.SystemMode == SystemMode.CounterClient)
        {
            return;
        }
        var minutes = Session.Config.CloudAutoUploadIntervalMinutes;
        // The interval has a 5-minute floor. For example, a setting of 2 becomes 5, while 30 stays
        // 30.
        if (minutes < 5)
        {
            minutes = 5;
        }
        _cloudSyncTimer.Interval = TimeSpan.FromMinutes(minutes);
        _cloudSyncTimer.Start();
    }
}
