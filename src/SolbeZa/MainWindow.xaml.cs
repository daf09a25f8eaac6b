/*
 * Shows one view at a time in TabHost, chosen from AppState's selected tab and premium flag.
 * ShowSelectedTab runs once from the constructor and again whenever either property changes, and
 * views are built on first use and kept in _views, so a tab keeps its state when it is shown
 * again.
 */
using System.Windows;
using System.Windows.Controls;
using SolbeZa.Core;
using SolbeZa.Helpers;
using SolbeZa.Models;
using SolbeZa.Views;

namespace SolbeZa;

public partial class MainWindow : Window
{
    private readonly Dictionary<TabIdentifier, UIElement> _views = new();
    /// <summary>
    /// The last (tab, locked) pair shown; an unchanged pair returns early, so a repeated
    /// notification doesn't swap or fade the view again.
    /// </summary>
    private (TabIdentifier, bool)? _shown;

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            if (WindowBackdrop.IsBackdropSupported)
                WindowBackdrop.ApplyMica(this);
        };
        AppState.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.SelectedTab) or nameof(AppState.HasPremium))
                Dispatcher.BeginInvoke(ShowSelectedTab);
        };
        ShowSelectedTab();
    }

    // Premium tabs show their view only while the phone reports premium.
    private void ShowSelectedTab()
    {
        var tab = AppState.Instance.SelectedTab;
        var locked = tab.IsPremiumFeature() && !AppState.Instance.HasPremium;
        if (_shown == (tab, locked))
            return;
        _shown = (tab, locked);

        // A locked tab gets a new placeholder that is never cached, so the real view is built once
        // premium arrives. A tab that no case lists falls to the default and shows the QR view.
        UIElement view = locked
            ? new TextBlock { Text = $"{tab.DisplayName()} needs premium on the phone.", Margin = new Thickness(20) }
            : _views.TryGetValue(tab, out var cached) ? cached : _views[tab] = tab switch
            {
                TabIdentifier.Notifications => new NotificationsView(),
                TabIdentifier.Messages => new MessagesView(),
                TabIdentifier.Calls => new CallsView(),
                TabIdentifier.Apps => new AppsView(),
                TabIdentifier.Transfers => new TransfersView(),
                TabIdentifier.Photos => new PhotosView(),
                TabIdentifier.P2P => new P2PView(),
                TabIdentifier.Help => new HelpView(),
                TabIdentifier.Settings => new SettingsView(),
                _ => new QrView()
            };
        TabHost.Content = view;
        view.BeginAnimation(OpacityProperty, AnimationHelper.FadeIn());
    }
}
