/*
 * Puts the controls from MainWindow.Controls.cs into the window, in code. The window content is the
 * outer border around WindowContentGrid, whose first column is SidebarColumn and whose first row
 * is the 60-unit top bar; WorkspaceScaleTransform scales the whole grid. ContentScrollViewer fills
 * the cell beside the sidebar and under the top bar and hosts ContentRoot with the five views. The
 * capture viewer, the dialogs and the toast span the whole grid above it and start collapsed; the
 * later an overlay is added, the higher it sits, so the dialogs a viewer or the link dialog opens
 * cover them. Each ColumnDefinition and RowDefinition field belongs to the grid whose columns the
 * layout methods move. Item templates are built with FrameworkElementFactory and bind the row
 * types' own property names; their buttons carry the device id, or the SavedCapture, in Tag.
 * Every brush is a resource reference, so a theme switch recolours the window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using DockSide = System.Windows.Controls.Dock;

namespace JalsaLio.Native;

public partial class MainWindow
{
    private const string GlyphFontName = "Segoe MDL2 Assets";

    /// <summary>
    /// Runs once, from InitializeComponent. The window keeps its system frame for resizing, while
    /// WindowChrome turns the top 60 units into the caption that UpdateDashboardViewportMetrics
    /// scales; the controls inside that caption are made hit-testable.
    /// </summary>
    private void BuildWindowLayout()
    {
        Title = "JalsaLio Desktop";
        // SetResourceReference looks the key up at run time, and a key that is missing from every
        // reachable dictionary leaves the property at its default value instead of throwing.
        SetResourceReference(BackgroundProperty, "PaperBrush");
        SetResourceReference(ForegroundProperty, "InkBrush");
        // UseAeroCaptionButtons false keeps the system minimize, maximize and close buttons from
        // being drawn, so the three IconButtons in the top bar stand in for them.
        // ResizeBorderThickness keeps a 6-unit band for resizing. CaptionHeight equals the 60-unit
        // top row only while the workspace scale is 1.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 60,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });

        // Column 0 gets a fixed 216 units here. The sidebar is placed in this column and spans
        // both rows, so it runs the full window height beside the top bar.
        SidebarColumn.Width = new GridLength(216);
        WindowContentGrid.ColumnDefinitions.Add(SidebarColumn);
        // A ColumnDefinition with no width is one star, so the second column takes whatever width
        // the sidebar leaves.
        WindowContentGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // The 60-unit top row holds the top bar and lines up with the 60-unit brand block of the
        // sidebar; the star row below takes the rest of the height.
        WindowContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        WindowContentGrid.RowDefinitions.Add(new RowDefinition());
        // A LayoutTransform, unlike a RenderTransform, takes part in measuring. With about 1600
        // units inside the border and a scale of 1.25, the grid lays out in about 1280 units and
        // is then drawn enlarged to fill the border.
        WindowContentGrid.LayoutTransform = WorkspaceScaleTransform;
        WindowContentGrid.Children.Add(Place(BuildSidebar(), 0, 0, rowSpan: 2));
        // Row 0, column 1 puts the top bar only above the content cell, not above the sidebar.
        WindowContentGrid.Children.Add(Place(BuildTopBar(), 0, 1));

        // Every view is added to ContentRoot at once, in this order, as children of the same
        // panel.
        Fill(ContentRoot, BuildDashboardView(), BuildDevicesView(), BuildFilesView(), BuildSettingsView(), BuildAboutView());
        // Inside a ScrollViewer the content is measured with unbounded height, so top alignment
        // keeps a short view against the top edge instead of centring it.
        ContentRoot.VerticalAlignment = VerticalAlignment.Top;
        // With horizontal scrolling disabled, the content is measured to the viewer's width, so
        // wrapping text and star columns shrink to fit; only vertical scrolling remains.
        ContentScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        ContentScrollViewer.Content = ContentRoot;
        WindowContentGrid.Children.Add(Place(ContentScrollViewer, 1, 1));

        // The toast comes last, so it still shows above any dialog that is open at the same time.
        FrameworkElement[] overlays =
        {
            BuildCaptureViewer(), BuildLinkDeviceDialog(), BuildClearFeedDialog(), BuildStopReceiverDialog(),
            BuildUnblockDeviceDialog(), BuildDeviceActionDialog(), BuildQrScannerDialog(), BuildTestQrScanDialog(),
            BuildHelpGuideDialog(), BuildQrRenameToast()
        };
        foreach (var overlay in overlays)
        {
            // A collapsed overlay takes no layout space and receives no mouse input until it is
            // made visible.
            overlay.Visibility = Visibility.Collapsed;
            // Each overlay spans row 0, which lies inside the 60-unit caption band. Without this
            // flag, clicks on overlay controls in that band would start a window drag instead of
            // reaching the controls.
            WindowChrome.SetIsHitTestVisibleInChrome(overlay, true);
            // Spanning both rows and both columns makes every overlay cover the sidebar and top
            // bar as well as the content.
            WindowContentGrid.Children.Add(Place(overlay, 0, 0, rowSpan: 2, columnSpan: 2));
        }

        // The outer border sits outside the grid's scale transform, so its 1-unit line stays 1
        // unit at any workspace scale.
        WindowOuterBorder.BorderThickness = new Thickness(1);
        WindowOuterBorder.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        WindowOuterBorder.Child = WindowContentGrid;
        // Assigning Content replaces whatever the window held before with the outer border and,
        // through it, the scaled grid.
        Content = WindowOuterBorder;
    }

    /// <summary>
    /// The DockPanel docks the brand at the top and the version at the bottom. The navigation
    /// stack, added last, fills the height between them because a DockPanel's last child takes the
    /// remaining space by default.
    /// </summary>
    private Border BuildSidebar()
    {
        // The tagline is set here, once; the version text is left for other code to fill.
        SidebarTaglineText.Text = "LAN capture receiver";
        var brand = Stack(Caption("JalsaLio Desktop", 16, "ShellTextBrush", bold: true), Styled(SidebarTaglineText, 11, "ShellMutedBrush"));
        // A brand height of 60 matches the top row, so the sidebar heading lines up with the top
        // bar.
        brand.Height = 60;
        brand.Margin = new Thickness(20, 14, 12, 0);
        var navigation = Stack(
            NavButton(DashboardButton, "Dashboard"),
            NavButton(DevicesButton, "Devices"),
            NavButton(FilesButton, "Captures"),
            NavButton(SettingsButton, "Settings"),
            NavButton(AboutButton, "About"));
        navigation.Margin = new Thickness(10, 12, 10, 0);
        var version = Styled(SidebarVersionText, 11, "ShellMutedBrush");
        version.Margin = new Thickness(20, 0, 12, 16);

        // The thickness 0,0,1,0 draws only a right edge, which is the line between the sidebar and
        // the content.
        var sidebar = Brushed(new Border { BorderThickness = new Thickness(0, 0, 1, 0) }, "SidebarBrush", "NavBorderBrush");
        // Docking order matters: brand and version must be added before navigation for navigation
        // to take the leftover space.
        sidebar.Child = Dock(Docked(brand, DockSide.Top), Docked(version, DockSide.Bottom), navigation);
        return sidebar;
    }

    /// <summary>
    /// The breadcrumb and telemetry chip sit left, the receiver pill, receiver button, header
    /// buttons and window buttons right; the notifications popup opens under its button.
    /// </summary>
    private Grid BuildTopBar()
    {
        // All three separators share one string, so the port, date and uptime values read as one
        // dotted line inside the chip.
        TopBarPortDot.Text = TopBarDateDot.Text = TopBarUptimeDot.Text = "  ·  ";
        TopBarTelemetryChip.CornerRadius = new CornerRadius(12);
        TopBarTelemetryChip.Margin = new Thickness(14, 0, 0, 0);
        TopBarTelemetryChip.VerticalAlignment = VerticalAlignment.Center;
        TopBarTelemetryChip.SetResourceReference(Border.BackgroundProperty, "SurfaceStrongBrush");
        // The chip holds a single horizontal row. ConnectedCountText is bold ink, while each
        // separator and value after it is muted, so the count stands out.
        TopBarTelemetryChip.Child = Row(
            Caption("Phones ", 12),
            Styled(ConnectedCountText, 12, bold: true),
            Styled(TopBarPortDot, 12, "MutedBrush"), Styled(TopBarPortText, 12, "MutedBrush"),
            Styled(TopBarDateDot, 12, "MutedBrush"), Styled(TopBarDateText, 12, "MutedBrush"),
            Styled(TopBarUptimeDot, 12, "MutedBrush"), Styled(TopBarUptimeText, 12, "MutedBrush"));
        var left = Row(Styled(CurrentViewBreadcrumbText, 16, bold: true), TopBarTelemetryChip);
        left.VerticalAlignment = VerticalAlignment.Center;

        // Pill wraps the dot and the status text in a horizontal row; it sets no background
        // itself.
        Pill(ServerStatusPill, Dot(ServerStatusDot), Styled(ServerStatusText, 12, "StatusPillTextBrush", bold: true));
        // The toggle starts with the caption Start and uses the TopReceiverButton style, not the
        // default FlatButton style.
        Styled(ServerToggleButton, "Start", "TopReceiverButton");
        // The 8-unit dot is aligned top-right inside the glyph's grid cell, so it overlaps the
        // bell's corner as a badge. It starts collapsed.
        HeaderNotificationsDot.Width = HeaderNotificationsDot.Height = 8;
        HeaderNotificationsDot.HorizontalAlignment = HorizontalAlignment.Right;
        HeaderNotificationsDot.VerticalAlignment = VerticalAlignment.Top;
        HeaderNotificationsDot.Visibility = Visibility.Collapsed;
        HeaderNotificationsDot.SetResourceReference(Shape.FillProperty, "RedBrush");
        // The notifications content is a grid whose glyph TextBlock and dot share one cell. The
        // glyph TextBlock inherits the glyph font that IconButton sets on the button, because
        // FontFamily is an inherited property.
        Fill(TopBarRightControlsPanel,
            ServerStatusPill,
            ServerToggleButton,
            IconButton(HeaderNotificationsButton, new Grid { Children = { new TextBlock { Text = "\uEA8F" }, HeaderNotificationsDot } }, "Notifications"),
            IconButton(HeaderThemeButton, HeaderThemeGlyph, "Theme"),
            IconButton(HeaderHelpButton, "\uE897", "Help"),
            IconButton(minimizeWindowButton, "\uE921", "Minimize"),
            IconButton(MaximizeWindowButton, "\uE922", "Maximize"),
            IconButton(closeWindowButton, "\uE8BB", "Close"));
        TopBarRightControlsPanel.Orientation = Orientation.Horizontal;
        TopBarRightControlsPanel.VerticalAlignment = VerticalAlignment.Center;
        // Without this flag, the controls inside the caption band would act as part of the title
        // bar. The breadcrumb and chip on the left are not flagged, so dragging on them still
        // moves the window.
        WindowChrome.SetIsHitTestVisibleInChrome(TopBarRightControlsPanel, true);

        // Styled returns the same TextBlock, so its Text can be set in the same statement.
        Styled(NotificationsEmptyText, 12, "MutedBrush").Text = "No notifications yet";
        NotificationsEmptyText.Margin = new Thickness(0, 12, 0, 12);
        // The popup list shares its row template with the dashboard activity list. MaxHeight 380
        // makes a long list scroll inside the ListBox instead of stretching the popup.
        PlainList(PopupActivityList, ActivityRowTemplate());
        PopupActivityList.MaxHeight = 380;
        PopupActivityList.Visibility = Visibility.Collapsed;
        // Clear is docked right before the caption is added, so the caption fills the rest of the
        // header line.
        var popupHeader = Dock(Docked(Styled(popupClearActivityButton, "Clear"), DockSide.Right), Caption("Notifications", 14, "InkBrush", bold: true));
        var jump = Gap(Styled(popupJumpToDashboardButton, "Open dashboard"), top: 8);
        // The empty text is docked to the top after the header, so it sits directly under the
        // header. The list, added last, fills the space between it and the Open dashboard button
        // docked to the bottom.
        Card(NotificationsPopupBorder, Dock(
            Docked(popupHeader, DockSide.Top),
            Docked(jump, DockSide.Bottom),
            Docked(NotificationsEmptyText, DockSide.Top),
            PopupActivityList), 12);
        NotificationsPopupBorder.Width = 360;
        // The popup's content is hosted in its own root, outside WindowContentGrid, so
        // WorkspaceScaleTransform does not reach it; a transform of its own is needed to scale it.
        NotificationsPopupBorder.LayoutTransform = PopupScaleTransform;
        NotificationsPopup.Child = NotificationsPopupBorder;
        NotificationsPopup.PlacementTarget = HeaderNotificationsButton;
        NotificationsPopup.Placement = PlacementMode.Bottom;
        // Transparency lets the rounded corners of the card show the desktop behind them instead
        // of a filled rectangle.
        NotificationsPopup.AllowsTransparency = true;
        // With StaysOpen false, the popup closes by itself when the user clicks anywhere outside
        // it.
        NotificationsPopup.StaysOpen = false;

        // The star column holds the breadcrumb group and the auto column holds the right-hand
        // controls, which keep their natural width while the left group absorbs resizing.
        TopBarGrid.ColumnDefinitions.Add(new ColumnDefinition());
        TopBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A Popup added to a panel takes no layout space; it is added only so it belongs to the
        // window's tree.
        Fill(TopBarGrid, left, Place(TopBarRightControlsPanel, 0, 1), NotificationsPopup);
        return TopBarGrid;
    }

    /// <summary>
    /// Header (greeting, summary, address chips) over DashboardContentGrid, which holds the KPI
    /// tiles and the split of the latest-capture card and the activity card.
    /// </summary>
    private Grid BuildDashboardView()
    {
        // The chips column is auto-sized, so the address chips take their own width and the
        // greeting column takes the rest.
        DashboardHeaderChipsColumn.Width = GridLength.Auto;
        DashboardHeader.ColumnDefinitions.Add(new ColumnDefinition());
        DashboardHeader.ColumnDefinitions.Add(DashboardHeaderChipsColumn);
        // Both children below are placed in row 0, so the second auto row stays empty and takes no
        // height unless something is moved into it.
        AddRows(DashboardHeader, GridLength.Auto, GridLength.Auto);
        // The WrapPanel items panel lets address chips flow onto further lines instead of forcing
        // one long row.
        AddressList.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        AddressList.ItemTemplate = AddressChipTemplate();
        Fill(DashboardHeader,
            Stack(Styled(DashboardGreetingText, 26, bold: true), Styled(DashboardSummaryText, 13, "MutedBrush", wrap: true)),
            Place(AddressList, 0, 1));

        // Four columns put the four KPI tiles on one row. Each Tile has 4 units of margin on both
        // sides, and the -4 side margins here cancel the outer ones, so the tile row lines up with
        // the cards below.
        DashboardKpiGrid.Columns = 4;
        DashboardKpiGrid.Margin = new Thickness(-4, 0, -4, 12);
        Fill(DashboardKpiGrid,
            Tile("Captures", ImagesReceivedText),
            Tile("Data received", BytesReceivedText),
            Tile("Last capture", LastCaptureTimeText),
            Tile("Receiver", ReceiverHealthText));

        Styled(EmptyFeedText, 13, "MutedBrush", wrap: true).TextAlignment = TextAlignment.Center;
        EmptyFeedText.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyFeedText.VerticalAlignment = VerticalAlignment.Center;
        // A transparent background, unlike a null one, makes the whole viewport hit-testable, so
        // clicks on empty areas around the image still reach it.
        LatestImageViewport.Background = Brushes.Transparent;
        // Clipping cuts off any part of the image that extends past the viewport's bounds.
        LatestImageViewport.ClipToBounds = true;
        // The image is added after the empty text, so it draws above the text wherever the two
        // overlap.
        Fill(LatestImageViewport, EmptyFeedText, LatestImage);
        DashboardPreviewBorder.CornerRadius = new CornerRadius(12);
        DashboardPreviewBorder.ClipToBounds = true;
        DashboardPreviewBorder.Margin = new Thickness(0, 0, 16, 0);
        DashboardPreviewBorder.Cursor = System.Windows.Input.Cursors.Hand;
        DashboardPreviewBorder.SetResourceReference(Border.BackgroundProperty, "PreviewWellBrush");
        DashboardPreviewBorder.Child = LatestImageViewport;
        // LatestAckStatusText sits above the file name in the green success brush. The Field rows
        // each add a 10-unit top gap, and the buttons row adds 16.
        var details = Stack(
            Styled(LatestAckStatusText, 11, "SuccessTextBrush", bold: true),
            Styled(LatestFileNameText, 16, bold: true, wrap: true),
            Field("Device", LastCaptureText),
            Field("Folder", LatestCategoryText),
            Field("Saved", LatestSavedMetaText),
            Field("Format", LastResolutionText),
            Gap(Row(Styled(openLatestCaptureButton, "Open", "PrimaryButton"), Gap(Styled(revealLatestCaptureButton, "Show in folder"), left: 8)), top: 16));
        var latest = new Grid();
        latest.ColumnDefinitions.Add(DashboardPreviewColumn);
        latest.ColumnDefinitions.Add(new ColumnDefinition());
        // The preview goes in DashboardPreviewColumn and the details in the star column beside it;
        // the preview column's width comes from that field.
        Fill(latest, DashboardPreviewBorder, Place(details, 0, 1));
        // The Latest capture heading is docked to the top with a 10-unit bottom gap, and the
        // two-column grid fills the rest of the card.
        Card(DashboardLatestCard, Dock(Docked(Gap(Caption("Latest capture", 14, "InkBrush", bold: true), bottom: 10), DockSide.Top), latest));

        PlainList(ActivityList, ActivityRowTemplate());
        // Clear is docked right first, so the title and ActivityCountText stack fills the
        // remaining width.
        var activityHeader = Dock(
            Docked(Styled(clearActivityButton, "Clear"), DockSide.Right),
            Stack(Caption("Activity", 14, "InkBrush", bold: true), Styled(ActivityCountText, 11, "MutedBrush")));
        Card(DashboardActivityCard, Dock(Docked(Gap(activityHeader, bottom: 8), DockSide.Top), ActivityList));

        // The left column takes two star shares. If DashboardRightColumn keeps the default single
        // share, a 900-unit split gives 600 units to the latest card and 300 to the activity card.
        DashboardLeftColumn.Width = new GridLength(2, GridUnitType.Star);
        // The bottom row starts at zero height. Both cards are placed in row 0 here, side by side.
        DashboardSplitBottomRow.Height = new GridLength(0);
        DashboardSplitGrid.ColumnDefinitions.Add(DashboardLeftColumn);
        DashboardSplitGrid.ColumnDefinitions.Add(DashboardRightColumn);
        DashboardSplitGrid.RowDefinitions.Add(new RowDefinition());
        DashboardSplitGrid.RowDefinitions.Add(DashboardSplitBottomRow);
        Fill(DashboardSplitGrid, DashboardLatestCard, Place(DashboardActivityCard, 0, 1));

        // The KPI row is auto-sized and the split row takes the star height below it.
        AddRows(DashboardContentGrid, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        DashboardContentGrid.Margin = new Thickness(0, 20, 0, 0);
        Fill(DashboardContentGrid, DashboardKpiGrid, Place(DashboardSplitGrid, 1, 0));
        AddRows(DashboardView, GridLength.Auto, GridLength.Auto);
        // DashboardView has two auto rows: the header in row 0 and the content grid in row 1.
        return Fill(DashboardView, DashboardHeader, Place(DashboardContentGrid, 1, 0));
    }

    /// <summary>
    /// Receiver card, capacity line with the link button, the trusted cards (or the empty state)
    /// and the blocked section; both device lists lay their cards out on a UniformGrid, whose
    /// column count UpdateDeviceCardLayout changes.
    /// </summary>
    private StackPanel BuildDevicesView()
    {
        // The escaped character only renders as an icon in the glyph font set on the next line.
        DevicesReceiverIcon.Text = "\uE7F4";
        DevicesReceiverIcon.FontFamily = new FontFamily(GlyphFontName);
        DevicesReceiverIcon.FontSize = 22;
        DevicesReceiverIcon.HorizontalAlignment = HorizontalAlignment.Center;
        DevicesReceiverIcon.VerticalAlignment = VerticalAlignment.Center;
        // A 52-unit square with corner radius 14 gives a rounded tile around the 22-point icon.
        DevicesReceiverIconPanel.Width = DevicesReceiverIconPanel.Height = 52;
        DevicesReceiverIconPanel.CornerRadius = new CornerRadius(14);
        DevicesReceiverIconPanel.Child = DevicesReceiverIcon;
        // Gap only gives the status pill its 10-unit left margin here. The return value is unused
        // because the pill field is placed in the row on the next statement.
        Gap(Pill(DevicesReceiverStatusPill, Dot(DevicesReceiverStatusDot), Styled(DevicesReceiverStatusText, 12, bold: true)), left: 10);
        var receiver = Gap(Stack(
            Row(Styled(DevicesReceiverNameText, 18, bold: true), DevicesReceiverStatusPill),
            Styled(DevicesReceiverNetworkText, 12, "MutedBrush"),
            Styled(DevicesReceiverStorageText, 12, "MutedBrush")), left: 14, right: 14);
        receiver.VerticalAlignment = VerticalAlignment.Center;
        // A null caption leaves DevicesReceiverToggleButton's content to whatever sets it
        // elsewhere; only the FlatButton style is applied here.
        var receiverActions = Row(Styled(DevicesReceiverToggleButton, null), Gap(Styled(refreshDevicesButton, "Refresh"), left: 8));
        receiverActions.VerticalAlignment = VerticalAlignment.Center;
        // Three columns: auto for the icon tile, star for the receiver text, auto for the action
        // buttons, so only the middle one stretches.
        DevicesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        DevicesHeader.ColumnDefinitions.Add(new ColumnDefinition());
        DevicesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Fill(DevicesHeader, DevicesReceiverIconPanel, Place(receiver, 0, 1), Place(receiverActions, 0, 2));

        DevicesBlockedSummaryButton.Visibility = Visibility.Collapsed;
        // The blocked-summary and link buttons are docked right, and the heading row with the
        // capacity badge and explanation fills the rest of the line.
        var capacity = Dock(
            Docked(Row(Styled(DevicesBlockedSummaryButton, null), Gap(Styled(DevicesCapacityLinkButton, "Link a device", "PrimaryButton"), left: 8)), DockSide.Right),
            Row(Caption("Trusted devices", 18, "InkBrush", bold: true),
                Gap(Pill(DevicesCapacityBadge, Styled(DevicesCapacityText, 12, bold: true)), left: 10),
                Gap(Styled(DevicesCapacityExplanationText, 12, "MutedBrush"), left: 10)));
        capacity.Margin = new Thickness(0, 22, 0, 8);

        // The empty state and the trusted list are both added to DevicesContentGrid, in that
        // order.
        Card(DeviceEmptyState, Caption("No trusted devices yet. Choose Link a device to pair a phone.", 13, wrap: true));
        // Each list gets its own template from DeviceCardPanel, so the two lists do not share one
        // panel definition.
        DeviceList.ItemsPanel = DeviceCardPanel();
        // The blocked flag chooses which click handlers and which date text the card template
        // uses.
        DeviceList.ItemTemplate = DeviceCardTemplate(blocked: false);
        Fill(DevicesContentGrid, DeviceEmptyState, DeviceList);
        BlockedDeviceList.ItemsPanel = DeviceCardPanel();
        BlockedDeviceList.ItemTemplate = DeviceCardTemplate(blocked: true);
        Fill(BlockedDevicesSection,
            Row(Caption("Blocked devices", 16, "InkBrush", bold: true), Gap(Styled(BlockedDevicesCountText, 12, "MutedBrush"), left: 10)),
            BlockedDeviceList);
        BlockedDevicesSection.Margin = new Thickness(0, 22, 0, 0);
        // The blocked section starts collapsed with a 22-unit top gap.
        BlockedDevicesSection.Visibility = Visibility.Collapsed;
        // The receiver header is wrapped in an anonymous card; the capacity line, device lists and
        // blocked section follow in one vertical stack.
        return Fill(DevicesView, Card(new Border(), DevicesHeader), capacity, DevicesContentGrid, BlockedDevicesSection);
    }

    /// <summary>
    /// Header (title, counter, date, actions) over FilesSplitGrid: the filtered list with its day
    /// filters and custom range in the list column, the preview card in the preview column.
    /// </summary>
    private Grid BuildFilesView()
    {
        // The actions column is auto-sized and the title column takes the rest.
        FilesHeaderActionsColumn.Width = GridLength.Auto;
        FilesHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition());
        FilesHeaderGrid.ColumnDefinitions.Add(FilesHeaderActionsColumn);
        // Both header children sit in row 0, so the second auto row is empty and has no height
        // here.
        AddRows(FilesHeaderGrid, GridLength.Auto, GridLength.Auto);
        Fill(FilesHeaderActionsPanel,
            Styled(refreshFilesButton, "Refresh"),
            Gap(Styled(exportCapturesButton, "Export .xlsx"), left: 8),
            Gap(Styled(openFilesFolderButton, "Open folder"), left: 8),
            Gap(Styled(clearFeedButton, "Clear list"), left: 8));
        FilesHeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
        // The counter gets a 10-unit top margin so its smaller text sits lower, near the baseline
        // of the 24-point title.
        Fill(FilesHeaderGrid,
            Stack(Row(Caption("Captures", 24, "InkBrush", bold: true), Gap(Styled(TotalImagesCounter, 13, "MutedBrush"), left: 12, top: 10)),
                Styled(FilesCurrentDateText, 12, "MutedBrush")),
            Place(FilesHeaderActionsPanel, 0, 1));

        // All starts with the SegmentedButtonActive style while the others use SegmentedButton, so
        // the list opens with the All filter shown as selected.
        var filters = Row(
            Styled(FilesFilterAllButton, "All", "SegmentedButtonActive"),
            Gap(Styled(FilesFilterTodayButton, "Today", "SegmentedButton"), left: 4),
            Gap(Styled(FilesFilterYesterdayButton, "Yesterday", "SegmentedButton"), left: 4),
            Gap(Styled(FilesFilterCustomButton, "Custom", "SegmentedButton"), left: 4));
        FilesCustomDatePanel.CornerRadius = new CornerRadius(10);
        FilesCustomDatePanel.Padding = new Thickness(8);
        FilesCustomDatePanel.Margin = new Thickness(0, 8, 0, 0);
        FilesCustomDatePanel.Visibility = Visibility.Collapsed;
        FilesCustomDatePanel.SetResourceReference(Border.BackgroundProperty, "SurfaceStrongBrush");
        // The From and To captions have a fixed width of 40, so both date pickers start at the
        // same horizontal position.
        FilesCustomDatePanel.Child = Stack(
            Dock(Docked(Caption("From", 12, width: 40), DockSide.Left), CustomFromDatePicker),
            Gap(Dock(Docked(Caption("To", 12, width: 40), DockSide.Left), CustomToDatePicker), top: 6),
            Gap(Styled(CustomRangeSummaryText, 12, "MutedBrush"), top: 6),
            Gap(Row(Styled(customLast7DaysButton, "Last 7 days"), Gap(Styled(customLast30DaysButton, "Last 30 days"), left: 6)), top: 6));
        PlainList(FileList, CaptureRowTemplate());
        Card(FilesEmptyState, Caption("No captures to show", 13, wrap: true));
        FilesEmptyState.VerticalAlignment = VerticalAlignment.Top;
        // FileList and FilesEmptyState share the single cell of an unnamed grid; the empty state
        // is added later, so it draws over the list, aligned to the top.
        var listHost = Gap(Fill(new Grid(), FileList, FilesEmptyState), top: 8);
        // The filters and then the custom-range panel are docked to the top, and the list host
        // fills what remains of the card.
        var listPane = Card(new Border(), Dock(Docked(filters, DockSide.Top), Docked(FilesCustomDatePanel, DockSide.Top), listHost), 10);

        Styled(EmptyFilePreviewText, 13, "MutedBrush", wrap: true).Text = "Select a capture to preview";
        EmptyFilePreviewText.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyFilePreviewText.VerticalAlignment = VerticalAlignment.Center;
        FilePreviewViewport.ClipToBounds = true;
        FilePreviewViewport.SetResourceReference(Panel.BackgroundProperty, "PreviewWellBrush");
        Fill(FilePreviewViewport, EmptyFilePreviewText, FilePreviewImage);
        // FileDetailsText gets an 8-unit top gap and starts collapsed.
        Gap(Styled(FileDetailsText, 12, "MutedBrush", wrap: true), top: 8).Visibility = Visibility.Collapsed;
        // The details text is docked to the bottom, so the preview viewport takes all the height
        // above it.
        Card(FilePreviewCard, Dock(Docked(FileDetailsText, DockSide.Bottom), FilePreviewViewport), 12);
        FilePreviewCard.Cursor = System.Windows.Input.Cursors.Hand;

        FilesSplitGrid.ColumnDefinitions.Add(FilesListColumn);
        FilesSplitGrid.ColumnDefinitions.Add(FilesPreviewColumn);
        // Left alignment makes the split grid take its desired width instead of stretching across
        // the content cell.
        FilesSplitGrid.HorizontalAlignment = HorizontalAlignment.Left;
        FilesSplitGrid.Margin = new Thickness(0, 16, 0, 0);
        Fill(FilesSplitGrid, listPane, Place(FilePreviewCard, 0, 1));
        AddRows(FilesView, GridLength.Auto, GridLength.Auto);
        // FilesView holds the header in row 0 and the split grid in row 1, both in auto rows.
        return Fill(FilesView, FilesHeaderGrid, Place(FilesSplitGrid, 1, 0));
    }

    /// <summary>
    /// Theme, storage folder and capture folder, stay in tray, and the QR reader dialog, which is
    /// opened here through ShowQrScannerInfo.
    /// </summary>
    private Grid BuildSettingsView()
    {
        CaptureSubfolderLabel.Text = "Capture folder";
        StayInTrayCheckBox.Content = "Keep running in the tray when the window is closed";
        StayInTrayCheckBox.SetResourceReference(ForegroundProperty, "InkBrush");
        // The QR reader button is a local button, not a field, so its Click handler can only be
        // attached here.
        var qrReaderButton = Styled(new Button(), "QR reader…");
        qrReaderButton.HorizontalAlignment = HorizontalAlignment.Left;
        qrReaderButton.Click += ShowQrScannerInfo;
        // Section gives each untitled child an 8-unit top gap unless it already has a margin.
        // CaptureSubfolderLabel keeps its own 16-unit gap.
        var settings = Stack(
            Caption("Settings", 24, "InkBrush", bold: true),
            Section("Appearance",
                Row(Styled(ThemeLightButton, "Light", "SegmentedButton"), Gap(Styled(ThemeDarkButton, "Dark", "SegmentedButton"), left: 6))),
            Section("Storage",
                Caption("Storage folder", 12),
                Styled(StoragePathText, 13, wrap: true),
                Row(Styled(chooseStorageFolderButton, "Change folder"), Gap(Styled(settingsOpenFilesFolderButton, "Open folder"), left: 8)),
                Gap(Styled(CaptureSubfolderLabel, 12, "MutedBrush"), top: 16),
                Styled(CaptureSubfolderText, 13, wrap: true),
                Styled(chooseCaptureSubfolderButton, "Choose capture folder")),
            Section("Tray", StayInTrayCheckBox),
            Section("QR reader",
                Caption("A USB QR reader renames the active capture to the scanned claim number.", 12, wrap: true),
                qrReaderButton));
        // MaxWidth 760 with left alignment keeps the settings column from stretching across a wide
        // window.
        settings.MaxWidth = 760;
        settings.HorizontalAlignment = HorizontalAlignment.Left;
        return Fill(SettingsView, settings);
    }

    /// <summary>
    /// Hero, snapshot, security, diagnostics, environment, commitments and licences. The two-card
    /// grids have two columns and two rows, and the security grid two columns and six rows, as
    /// UpdateAboutLayout expects; it places their cards.
    /// </summary>
    private Grid BuildAboutView()
    {
        // AboutSignalNode is sized as a 12-unit square with an 8-unit gap before the app name that
        // follows it in the row.
        AboutSignalNode.Width = AboutSignalNode.Height = 12;
        AboutSignalNode.Margin = new Thickness(0, 0, 8, 0);
        AboutEditionText.Text = "Receives screen captures from linked Android phones over the local network.";
        AboutSupportFeedback.CornerRadius = new CornerRadius(10);
        AboutSupportFeedback.Padding = new Thickness(10, 6, 10, 6);
        AboutSupportFeedback.Margin = new Thickness(0, 10, 0, 0);
        AboutSupportFeedback.HorizontalAlignment = HorizontalAlignment.Left;
        // The support feedback starts collapsed, below the copy and website buttons.
        AboutSupportFeedback.Visibility = Visibility.Collapsed;
        AboutSupportFeedback.Child = Row(Gap(Styled(AboutSupportFeedbackIcon, 13, bold: true), right: 6), Styled(AboutSupportFeedbackText, 12));
        Fill(AboutHeroIdentity,
            Row(AboutSignalNode, Caption("JalsaLio Desktop", 13, bold: true)),
            Styled(AppVersionText, 26, bold: true, wrap: true),
            Styled(AppBuildText, 12, "MutedBrush"),
            Gap(Styled(AboutEditionText, 13, wrap: true), top: 8),
            Gap(Row(Styled(copySupportInfoButton, "Copy support report", "PrimaryButton"), Gap(Styled(openWebsiteButton, "Website"), left: 8)), top: 14),
            AboutSupportFeedback);
        // A corner radius of 14, half of the 28-unit size, turns the badge into a circle around
        // its white glyph.
        AboutAssuranceBadge.Width = AboutAssuranceBadge.Height = 28;
        AboutAssuranceBadge.CornerRadius = new CornerRadius(14);
        AboutAssuranceBadgeGlyph.Foreground = Brushes.White;
        AboutAssuranceBadgeGlyph.FontWeight = FontWeights.Bold;
        AboutAssuranceBadgeGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        AboutAssuranceBadgeGlyph.VerticalAlignment = VerticalAlignment.Center;
        AboutAssuranceBadge.Child = AboutAssuranceBadgeGlyph;
        // The Receiver caption has a 4-unit top margin so it lines up with the circular badge
        // beside it.
        Card(AboutHeroStatusCard, Stack(
            Row(AboutAssuranceBadge,
                Gap(Caption("Receiver", 15, "InkBrush", bold: true), left: 10, top: 4),
                Gap(Pill(AboutReceiverPill, Dot(AboutReceiverDot), Styled(AboutReceiverStatusText, 11, bold: true)), left: 10)),
            Gap(Caption("Uptime", 12), top: 12),
            Styled(AboutUptimeText, 13, wrap: true)));
        AboutHeroGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // The hero status card gets a fixed 330-unit column and the identity block takes the rest.
        AboutHeroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        // Both hero children sit in row 0, so the zero-height second row holds nothing here.
        AddRows(AboutHeroGrid, GridLength.Auto, new GridLength(0));
        Fill(AboutHeroGrid, AboutHeroIdentity, Place(AboutHeroStatusCard, 0, 1));

        // As on the dashboard, the -4 side margins cancel the outer 4-unit margins of the four
        // snapshot tiles.
        AboutSnapshotGrid.Columns = 4;
        AboutSnapshotGrid.Margin = new Thickness(-4, 18, -4, 0);
        Fill(AboutSnapshotGrid,
            Tile("Trusted devices", AboutTrustedDevicesText, AboutTrustedDevicesSubText),
            Tile("Connected", AboutConnectedDevicesText, AboutConnectedDevicesSubText),
            Tile("Received", AboutDataReceivedText, AboutDataReceivedSubText),
            Tile("Protocol", AboutProtocolText, AboutProtocolSubText));

        Pill(SecurityGradePill, Gap(Styled(SecurityGradeIcon, 12, bold: true), right: 6), Styled(SecurityGradeText, 11, bold: true));
        AboutSecurityChecksGrid.ColumnDefinitions.Add(new ColumnDefinition());
        AboutSecurityChecksGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // The cards fill rows 0 to 2 of both columns, so rows 3 to 5 are empty auto rows with no
        // height here. Transport, identity and signing go in the left column; integrity, trust
        // store and heartbeat go in the right.
        AddRows(AboutSecurityChecksGrid, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto);
        Fill(AboutSecurityChecksGrid,
            Place(SecurityCard(SecurityCheckCardTransport, SecurityCheckTransport, "Transport"), 0, 0),
            Place(SecurityCard(SecurityCheckCardIdentity, SecurityCheckIdentity, "Device identity", SecurityIdentityDetail), 1, 0),
            Place(SecurityCard(SecurityCheckCardSigning, SecurityCheckSigning, "Signed requests"), 2, 0),
            Place(SecurityCard(SecurityCheckCardIntegrity, SecurityCheckIntegrity, "Payload integrity"), 0, 1),
            Place(SecurityCard(SecurityCheckCardTrustStore, SecurityCheckTrustStore, "Trust store", SecurityTrustStoreDetail), 1, 1),
            Place(SecurityCard(SecurityCheckCardHeartbeat, SecurityCheckHeartbeat, "Heartbeat"), 2, 1));

        // TCP, discovery and heartbeat use label fields that other code can change, while the
        // other rows create fixed captions.
        TwoCardGrid(AboutDiagnosticsGrid,
            Card(AboutNetworkDiagnosticsCard, Stack(
                Caption("Connectivity", 14, "InkBrush", bold: true),
                DiagnosticRow(DiagTcpIcon, DiagTcpLabel, DiagTcpStatus),
                DiagnosticRow(DiagDiscoveryIcon, DiagDiscoveryLabel, DiagDiscoveryStatus),
                DiagnosticRow(DiagHeartbeatIcon, DiagHeartbeatLabel, DiagHeartbeatStatus),
                DiagnosticRow(DiagNetworkIcon, Caption("Network", 12, "InkBrush"), DiagNetworkStatus))),
            Card(AboutContinuityDiagnosticsCard, Stack(
                Caption("Runtime", 14, "InkBrush", bold: true),
                DiagnosticRow(DiagStorageIcon, Caption("Storage", 12, "InkBrush"), DiagStorageStatus),
                DiagnosticRow(DiagTrustStoreIcon, Caption("Trust store", 12, "InkBrush"), DiagTrustStoreStatus),
                DiagnosticRow(DiagRecoveryIcon, Caption("Recovery", 12, "InkBrush"), DiagRecoveryStatus),
                DiagnosticRow(DiagSessionIcon, Caption("Session", 12, "InkBrush"), DiagSessionStatus))));
        TwoCardGrid(AboutEnvironmentGrid,
            Card(AboutEnvironmentCard, Stack(
                Caption("System", 14, "InkBrush", bold: true),
                Field("Computer", SystemNameText),
                Field("Operating system", AboutArchitectureText),
                Field("Runtime", AboutRuntimeText))),
            Card(AboutDeploymentCard, Stack(
                Caption("Deployment", 14, "InkBrush", bold: true),
                Field("Install", DeployInstallTypeText),
                Field("Program", DeployExePathText),
                Field("Settings file", DeployConfigPathText),
                Field("Storage", DeployStoragePathText),
                Field("Instance", DeployMutexText))));
        TwoCardGrid(AboutCommitmentsGrid,
            Card(AboutCapabilitiesCard, Stack(
                Caption("Capabilities", 14, "InkBrush", bold: true),
                Gap(Styled(AboutCapabilitiesText, 12, wrap: true), top: 8))),
            Card(AboutDataCommitmentsCard, Stack(
                Caption("Your data", 14, "InkBrush", bold: true),
                Gap(Caption("Captures and device keys stay on this PC.", 12, wrap: true), top: 8),
                Gap(Caption("Phones connect over the local network only.", 12, wrap: true), top: 4))));

        // The licence lines are plain captions in a collapsed panel, below LicensesToggleButton.
        Fill(LicensesDetailPanel,
            Caption("ClosedXML and its dependencies: MIT License", 12, wrap: true),
            Caption("QRCoder: MIT License", 12, wrap: true),
            Caption(".NET and Microsoft.Extensions packages: MIT License", 12, wrap: true));
        LicensesDetailPanel.Margin = new Thickness(0, 8, 0, 0);
        LicensesDetailPanel.Visibility = Visibility.Collapsed;
        Styled(LicensesToggleButton, "Open-source licences").HorizontalAlignment = HorizontalAlignment.Left;

        var about = Stack(
            AboutHeroGrid,
            AboutSnapshotGrid,
            Gap(Dock(Docked(SecurityGradePill, DockSide.Right), Caption("Security", 17, "InkBrush", bold: true)), top: 24, bottom: 10),
            AboutSecurityChecksGrid,
            Gap(Dock(Docked(Styled(DiagnosticsRefreshButton, "Refresh"), DockSide.Right), Caption("Diagnostics", 17, "InkBrush", bold: true)), top: 24, bottom: 10),
            AboutDiagnosticsGrid,
            Gap(AboutEnvironmentGrid, top: 14),
            Gap(AboutCommitmentsGrid, top: 14),
            Gap(LicensesToggleButton, top: 18),
            LicensesDetailPanel,
            Gap(Styled(AboutCopyrightText, 11, "MutedBrush"), top: 18));
        return Fill(AboutView, about);
    }

    /// <summary>
    /// The viewport container lies under the header; ApplyCaptureViewerFullScreenLayout sets their
    /// rows, margins and the box's look, and is run once here for the windowed look.
    /// </summary>
    private Grid BuildCaptureViewer()
    {
        CaptureViewer.SetResourceReference(Panel.BackgroundProperty, "PaperBrush");
        // Focusable lets the viewer grid take keyboard focus itself, and a null FocusVisualStyle
        // keeps the dashed focus rectangle from appearing around it.
        CaptureViewer.Focusable = true;
        CaptureViewer.FocusVisualStyle = null;
        // An auto row and a star row are available for the header and the viewport container.
        // ApplyCaptureViewerFullScreenLayout decides which one each uses.
        AddRows(CaptureViewer, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        Styled(CaptureViewerEmptyText, 14, "MutedBrush").Text = "Waiting for the next capture";
        CaptureViewerEmptyText.HorizontalAlignment = HorizontalAlignment.Center;
        CaptureViewerEmptyText.VerticalAlignment = VerticalAlignment.Center;
        CaptureViewerEmptyText.Visibility = Visibility.Collapsed;
        // As on the dashboard, the transparent background makes the whole viewport hit-testable,
        // and clipping keeps the image inside its bounds.
        CaptureViewerViewport.Background = Brushes.Transparent;
        CaptureViewerViewport.ClipToBounds = true;
        // The image is added after the waiting text, so it draws on top wherever the two overlap.
        Fill(CaptureViewerViewport, CaptureViewerEmptyText, CaptureViewerImage);
        CaptureViewerBox.Child = CaptureViewerViewport;
        CaptureViewerViewportContainer.Children.Add(CaptureViewerBox);
        // Close is docked right first and the QR button second, so the QR button lands to the left
        // of Close; the title stack fills what remains.
        Fill(CaptureViewerHeader,
            Docked(Styled(closeCaptureViewerButton, "Close"), DockSide.Right),
            Docked(Gap(Styled(CaptureViewerScanQrButton, "Scan claim QR"), right: 8), DockSide.Right),
            Stack(Styled(CaptureViewerTitle, 18, bold: true), Styled(CaptureViewerMeta, 12, "MutedBrush")));
        // Grid row and column are attached properties, so the layout call can set them before the
        // two parts are added to the viewer grid.
        ApplyCaptureViewerFullScreenLayout(false);
        // The container is added before the header, so the header draws above the viewport
        // wherever the two overlap.
        return Fill(CaptureViewer, CaptureViewerViewportContainer, CaptureViewerHeader);
    }

    /// <summary>
    /// The backdrop is the dialog grid itself and the card carries the two transforms the link
    /// animation drives, scaled about its centre; the particle reveal lies over the QR image.
    /// </summary>
    private Grid BuildLinkDeviceDialog()
    {
        LinkDeviceDialog.SetResourceReference(Panel.BackgroundProperty, "DialogBackdropBrush");
        // A TransformGroup applies its children in order: scale first, then translate. The
        // translation distance is therefore not multiplied by the scale factor.
        var transforms = new TransformGroup();
        transforms.Children.Add(LinkDialogScaleTransform);
        transforms.Children.Add(LinkDialogTranslateTransform);
        // A RenderTransform changes only drawing, not layout, so animating it does not re-measure
        // the dialog.
        LinkDeviceCard.RenderTransform = transforms;
        LinkDeviceCard.RenderTransformOrigin = new Point(0.5, 0.5);
        QrParticleReveal.Visibility = Visibility.Collapsed;
        // A fixed 240-unit square holds the QR image, with the collapsed particle reveal added
        // after it so it draws on top.
        var qr = Fill(new Grid { Width = 240, Height = 240 }, PairingQrImage, QrParticleReveal);
        // Close is docked right first and the capacity badge second, so the badge sits left of
        // Close and the titles take the remaining width.
        var header = Dock(
            Docked(Styled(LinkDialogCloseButton, "Close"), DockSide.Right),
            Docked(Gap(Pill(LinkCapacityBadge, Caption("Devices ", 12), Styled(LinkCapacityText, 12, bold: true)), right: 10), DockSide.Right),
            Stack(Caption("Link an Android device", 20, "InkBrush", bold: true),
                Caption("Scan the QR code in the JalsaLio app, or type the 6-digit code.", 12, wrap: true)));
        Pill(LinkStatePill, Dot(LinkStateDot), Styled(LinkStateText, 12, bold: true, wrap: true)).HorizontalAlignment = HorizontalAlignment.Left;
        var code = Gap(Stack(
            LinkStatePill,
            Gap(Caption("Pairing code", 12), top: 16),
            Styled(PairingKeyText, 25, bold: true),
            Gap(Row(Styled(CopyPairingCodeButton, "Copy code", "PrimaryButton"), Gap(Styled(rotatePairingKeyButton, "Refresh"), left: 8)), top: 10),
            Gap(Caption("Receiver", 12), top: 16),
            Styled(LinkPrimaryAddressText, 12, wrap: true)), left: 24);
        // The QR square goes in the auto column and the code details in the star column.
        var body = Gap(new Grid(), top: 18);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        Fill(body, qr, Place(code, 0, 1));
        Card(LinkDeviceCard, Stack(header, body), 24);
        // A fixed width of 640 centred on the backdrop keeps the card's size the same whatever the
        // window size.
        LinkDeviceCard.Width = 640;
        LinkDeviceCard.HorizontalAlignment = HorizontalAlignment.Center;
        LinkDeviceCard.VerticalAlignment = VerticalAlignment.Center;
        LinkDeviceCard.SetResourceReference(EffectProperty, "HeroCardShadow");
        return Fill(LinkDeviceDialog, LinkDeviceCard);
    }

    /// <summary>
    /// Dialog gives the second caption a 10-unit top gap. The Actions row keeps its own 20-unit
    /// margin because its margin is no longer the default.
    /// </summary>
    private Grid BuildClearFeedDialog() => Dialog(ClearFeedDialog, 440,
        Caption("Clear the capture list?", 18, "InkBrush", bold: true),
        Caption("The list is emptied; the files stay in the storage folder.", 13, wrap: true),
        Actions(Styled(cancelClearFeedButton, "Cancel"), Styled(confirmClearFeedButton, "Clear list", "PrimaryButton")));

    /// <summary>
    /// StopDialogDeviceCountText has no fixed text here; its wording is left to the code that opens
    /// the dialog.
    /// </summary>
    private Grid BuildStopReceiverDialog() => Dialog(StopReceiverDialog, 440,
        Caption("Stop the receiver?", 18, "InkBrush", bold: true),
        Styled(StopDialogDeviceCountText, 13, "MutedBrush", wrap: true),
        Actions(Styled(cancelStopReceiverButton, "Cancel"), Styled(confirmStopReceiverButton, "Stop receiver", "PrimaryButton")));

    private Grid BuildUnblockDeviceDialog()
    {
        UnblockDialogNoticePanel.CornerRadius = new CornerRadius(10);
        UnblockDialogNoticePanel.Padding = new Thickness(12);
        UnblockDialogNoticePanel.Margin = new Thickness(0, 10, 0, 0);
        UnblockDialogNoticePanel.Visibility = Visibility.Collapsed;
        UnblockDialogNoticePanel.SetResourceReference(Border.BackgroundProperty, "OrangeSoftBrush");
        // The notice panel sets its own 10-unit top margin, so Dialog leaves it as set, and it
        // starts collapsed.
        UnblockDialogNoticePanel.Child = Styled(UnblockDialogNoticeText, 12, "OrangeBrush", wrap: true);
        // A width of 540 makes this the widest of the generic dialogs. The middle button's null
        // caption leaves its content to be set elsewhere.
        return Dialog(UnblockDeviceDialog, 540,
            Styled(UnblockDialogTitleText, 18, bold: true, wrap: true),
            Styled(UnblockDialogSubtitleText, 13, "MutedBrush", wrap: true),
            Note(Styled(UnblockDialogBlockedAtText, 12, wrap: true), Styled(UnblockDialogStatsText, 12, wrap: true), Styled(UnblockDialogFingerprintText, 11, "MutedBrush", wrap: true)),
            UnblockDialogNoticePanel,
            Actions(Styled(cancelUnblockButton, "Cancel"), Styled(UnblockAndScanQrButton, null), Styled(UnblockAndRestoreButton, "Unblock & Restore", "PrimaryButton")));
    }

    /// <summary>
    /// Every text and both button captions come from fields, so the same dialog can present
    /// different device actions.
    /// </summary>
    private Grid BuildDeviceActionDialog() => Dialog(DeviceActionDialog, 500,
        Styled(DeviceActionKickerText, 11, "RedTextBrush", bold: true),
        Styled(DeviceActionTitleText, 18, bold: true, wrap: true),
        Styled(DeviceActionBodyText, 13, "MutedBrush", wrap: true),
        Note(Styled(DeviceActionNoteLabelText, 12, bold: true), Styled(DeviceActionNoteText, 12, "MutedBrush", wrap: true)),
        Actions(Styled(DeviceActionCancelButton, null), Styled(DeviceActionConfirmButton, null, "PrimaryButton")));

    /// <summary>
    /// The status pill is left-aligned inside its card, so it takes its own width instead of
    /// stretching across the card.
    /// </summary>
    private Grid BuildQrScannerDialog()
    {
        QrDialogModeText.Text = "Scans arrive as keyboard input and rename the active capture.";
        Card(QrDialogStatusCard, Stack(
            Pill(QrDialogStatusPill, Dot(QrDialogStatusDot), Styled(QrDialogStatusText, 12, bold: true)),
            Gap(Styled(QrDialogDeviceNameText, 14, bold: true), top: 8),
            Styled(QrDialogModeText, 12, "MutedBrush", wrap: true)), 12);
        QrDialogStatusPill.HorizontalAlignment = HorizontalAlignment.Left;
        // The header puts a glyph close button docked right beside the title, in addition to the
        // Close button in the footer.
        return Dialog(QrScannerDialog, 460,
            Dock(Docked(IconButton(closeQrScannerHeaderButton, "\uE711", "Close"), DockSide.Right), Caption("QR reader", 18, "InkBrush", bold: true)),
            QrDialogStatusCard,
            Actions(Styled(DetectQrScannerButton, "Detect"), Styled(OpenTestQrScanButton, "Test scan"), Styled(closeQrScannerFooterButton, "Close", "PrimaryButton")));
    }

    /// <summary>
    /// TestQrScanTextBox gets a larger font and padding; the format hint below it comes from a
    /// field.
    /// </summary>
    private Grid BuildTestQrScanDialog()
    {
        TestQrScanTextBox.FontSize = 16;
        TestQrScanTextBox.Padding = new Thickness(8, 6, 8, 6);
        return Dialog(TestQrScanDialog, 460,
            Caption("Test scan", 18, "InkBrush", bold: true),
            Caption("Type a claim number as the QR reader would send it; the active capture is renamed to it.", 13, wrap: true),
            TestQrScanTextBox,
            Styled(TestQrScanFormatHintText, 12, "MutedBrush", wrap: true),
            Actions(Styled(cancelTestQrScanButton, "Cancel"), Styled(ConfirmTestQrScanButton, "Rename", "PrimaryButton")));
    }

    /// <summary>
    /// Each numbered step is a separate wrapping caption in the ink brush, so Dialog spaces them 10
    /// units apart.
    /// </summary>
    private Grid BuildHelpGuideDialog() => Dialog(HelpGuideDialog, 520,
        Caption("Help", 18, "InkBrush", bold: true),
        Caption("1. Start the receiver with Start in the top bar.", 13, "InkBrush", wrap: true),
        Caption("2. Open Devices and choose Link a device. Scan the QR code in the JalsaLio app, or type the 6-digit code.", 13, "InkBrush", wrap: true),
        Caption("3. Captures from linked phones appear on the Dashboard and under Captures.", 13, "InkBrush", wrap: true),
        Caption("4. Double-click a preview to open the viewer. F11 switches to full screen, Esc closes.", 13, "InkBrush", wrap: true),
        Caption("5. A QR reader, or Test scan in the viewer, renames the active capture to a claim number.", 13, "InkBrush", wrap: true),
        Actions(Styled(helpGoToAboutButton, "About"), Styled(closeHelpGuideButton, "Close", "PrimaryButton")));

    /// <summary>
    /// The toast is aligned bottom-centre rather than stretched, so it covers only its own area and
    /// the rest of the window stays clickable. The dialogs, whose backdrop grids stretch over the
    /// whole window with a background, block clicks.
    /// </summary>
    private Border BuildQrRenameToast()
    {
        QrRenameToastBanner.BorderThickness = new Thickness(1.5);
        QrRenameToastBanner.CornerRadius = new CornerRadius(12);
        QrRenameToastBanner.Padding = new Thickness(14, 10, 14, 10);
        QrRenameToastBanner.Margin = new Thickness(24, 0, 24, 28);
        // MaxWidth 560 with wrapping text makes long messages break onto more lines instead of
        // widening the banner.
        QrRenameToastBanner.MaxWidth = 560;
        QrRenameToastBanner.HorizontalAlignment = HorizontalAlignment.Center;
        QrRenameToastBanner.VerticalAlignment = VerticalAlignment.Bottom;
        QrRenameToastBanner.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        QrRenameToastBanner.SetResourceReference(EffectProperty, "HeroCardShadow");
        QrRenameToastBanner.Child = Row(Gap(Styled(QrRenameToastGlyph, 15, bold: true), right: 10), Styled(QrRenameToastText, 13, wrap: true));
        return QrRenameToastBanner;
    }

    /// <summary>
    /// One card per string the dashboard chips list: the connected phones, or the placeholder.
    /// </summary>
    private static DataTemplate AddressChipTemplate()
    {
        // The binding path "." binds to the item itself, so each string in the list becomes the
        // chip's text.
        var chip = Part(typeof(Border), BoundText(".", 12, "InkBrush", bold: true));
        chip.SetResourceReference(Border.BackgroundProperty, "SurfaceStrongBrush");
        chip.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        chip.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chip.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        chip.SetValue(Border.PaddingProperty, new Thickness(10, 4, 10, 4));
        // Right and bottom margins of 6 space the chips both along a line and between the lines of
        // the WrapPanel.
        chip.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 6));
        return new DataTemplate { VisualTree = chip };
    }

    /// <summary>
    /// An ActivityRow: icon badge left, time right, message and detail between.
    /// </summary>
    private static DataTemplate ActivityRowTemplate()
    {
        // A null brush key sets no resource foreground, so the IconForeground binding below
        // decides the colour.
        var icon = BoundText("Icon", 13, null, bold: true);
        icon.SetBinding(TextBlock.ForegroundProperty, new Binding("IconForeground"));
        icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var badge = Part(typeof(Border), icon);
        badge.SetBinding(Border.BackgroundProperty, new Binding("IconBackground"));
        badge.SetValue(FrameworkElement.WidthProperty, 28d);
        badge.SetValue(FrameworkElement.HeightProperty, 28d);
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        badge.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        badge.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        // The badge is docked left and the time right, so the message stack, added last in the
        // DockPanel, fills the width between them.
        badge.SetValue(DockPanel.DockProperty, DockSide.Left);
        var time = BoundText("TimeText", 11, "MutedBrush");
        time.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        time.SetValue(DockPanel.DockProperty, DockSide.Right);
        var message = BoundText("Message", 13, "InkBrush", bold: true);
        // Only the message wraps; the detail line keeps the single-line ellipsis from BoundText.
        message.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var row = Part(typeof(DockPanel), badge, time, Part(typeof(StackPanel), message, BoundText("Detail", 11, "MutedBrush")));
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 4));
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// A DeviceRow card. Trusted cards block through ToggleBlockDevice and remove through
    /// RemoveDevice; blocked cards open the unblock dialog through OpenUnblockDialog and remove
    /// the record through RemoveBlockedDevice. Each button carries the device id in Tag.
    /// </summary>
    private DataTemplate DeviceCardTemplate(bool blocked)
    {
        var statusText = BoundText("StatusText", 11, null, bold: true);
        statusText.SetBinding(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
        var status = Part(typeof(Border), statusText);
        status.SetBinding(Border.BackgroundProperty, new Binding("StatusBackground"));
        status.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        status.SetValue(Border.PaddingProperty, new Thickness(8, 2, 8, 2));
        status.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        status.SetValue(DockPanel.DockProperty, DockSide.Right);
        var fingerprint = BoundText("FingerprintText", 11, "MutedBrush");
        fingerprint.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
        // Both buttons bind Tag to Id, so the handler can read the device id from the clicked
        // button's Tag. The block button's caption comes from the row's BlockActionText, while
        // Remove uses a fixed caption.
        var buttons = Part(typeof(StackPanel),
            RowButton(new Binding("BlockActionText"), blocked ? new RoutedEventHandler(OpenUnblockDialog) : ToggleBlockDevice, new Binding("Id"), "BlockAutomationName"),
            RowButton("Remove", blocked ? new RoutedEventHandler(RemoveBlockedDevice) : RemoveDevice, new Binding("Id"), "RemoveAutomationName"));
        buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        buttons.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 10, 0, 0));
        // The status badge is docked right inside the title line, so the device name fills the
        // width to its left.
        var card = Part(typeof(Border), Part(typeof(StackPanel),
            Part(typeof(DockPanel), status, BoundText("Name", 15, "InkBrush", bold: true)),
            BoundText(blocked ? "BlockedAtText" : "TrustText", 12, "MutedBrush"),
            BoundText("AuthModeText", 12, "MutedBrush"),
            BoundText("ImagesText", 12, "InkBrush", format: "{0} captures"),
            BoundText("BytesText", 12, "InkBrush", format: "{0} received"),
            fingerprint,
            buttons));
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        card.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        card.SetValue(Border.PaddingProperty, new Thickness(14));
        // A 6-unit margin on every card leaves 12 units between neighbouring cards in the
        // UniformGrid.
        card.SetValue(FrameworkElement.MarginProperty, new Thickness(6));
        return new DataTemplate { VisualTree = card };
    }

    /// <summary>
    /// A SavedCapture row: thumbnail, file name, device, day badge and size, and a button that
    /// hands the capture in Tag to ShowCaptureInFolderFromList, which shows the file in its folder.
    /// </summary>
    private DataTemplate CaptureRowTemplate()
    {
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetBinding(Image.SourceProperty, new Binding("Thumbnail"));
        // UniformToFill fills the 52-unit square and crops whatever extends past it, and the
        // border's ClipToBounds cuts that overflow.
        image.SetValue(Image.StretchProperty, Stretch.UniformToFill);
        var thumbnail = Part(typeof(Border), image);
        thumbnail.SetResourceReference(Border.BackgroundProperty, "PreviewWellBrush");
        thumbnail.SetValue(FrameworkElement.WidthProperty, 52d);
        thumbnail.SetValue(FrameworkElement.HeightProperty, 52d);
        thumbnail.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        thumbnail.SetValue(UIElement.ClipToBoundsProperty, true);
        thumbnail.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        thumbnail.SetValue(DockPanel.DockProperty, DockSide.Left);
        // A Binding with no path binds to the whole item, so Tag holds the SavedCapture itself
        // rather than one of its properties.
        var open = RowButton("Folder", ShowCaptureInFolderFromList, new Binding());
        open.SetValue(FrameworkElement.ToolTipProperty, "Show in folder");
        open.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        open.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The button is docked right before the info stack is added, so the info stack fills the
        // width between the thumbnail and the button.
        open.SetValue(DockPanel.DockProperty, DockSide.Right);
        var badge = Part(typeof(Border), BoundText("DayBadgeText", 10, "RedTextBrush", bold: true));
        badge.SetResourceReference(Border.BackgroundProperty, "RedSoftBrush");
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        badge.SetValue(Border.PaddingProperty, new Thickness(6, 1, 6, 1));
        badge.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        // The day badge and the size text sit side by side under the device name.
        var meta = Part(typeof(StackPanel), badge, BoundText("SizeText", 11, "MutedBrush"));
        meta.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        meta.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
        var info = Part(typeof(StackPanel), BoundText("FileName", 13, "InkBrush", bold: true), BoundText("DisplayDevice", 11, "MutedBrush"), meta);
        info.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var row = Part(typeof(DockPanel), thumbnail, open, info);
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 3));
        return new DataTemplate { VisualTree = row };
    }

    private static ItemsPanelTemplate DeviceCardPanel()
    {
        var panel = new FrameworkElementFactory(typeof(UniformGrid));
        // Three columns is only the starting count, applied to every list built from this
        // template.
        panel.SetValue(UniformGrid.ColumnsProperty, 3);
        return new ItemsPanelTemplate(panel);
    }

    private static FrameworkElementFactory Part(Type type, params FrameworkElementFactory[] children)
    {
        var part = new FrameworkElementFactory(type);
        foreach (var child in children)
        {
            // Children are appended in the order they are passed, which is also their order inside
            // the created panel.
            part.AppendChild(child);
        }

        return part;
    }

    /// <summary>
    /// A one-line text bound to path; a null brush key leaves the foreground to a binding.
    /// </summary>
    private static FrameworkElementFactory BoundText(string path, double size, string? brushKey, bool bold = false, string? format = null)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // A null format leaves StringFormat unset, so the bound value is shown as converted.
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        text.SetValue(TextBlock.FontSizeProperty, size);
        // Every bound text trims with an ellipsis, so long values stay on one line unless wrapping
        // is also set, as for the activity message.
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        if (brushKey is not null)
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        if (bold)
        {
            // The bold flag gives SemiBold, not Bold, in both template text and the Styled helper.
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        }

        return text;
    }

    /// <summary>
    /// A row button whose Tag comes from tag; content is a caption or a binding.
    /// </summary>
    private static FrameworkElementFactory RowButton(object content, RoutedEventHandler click, Binding tag, string? automationNamePath = null)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetResourceReference(FrameworkElement.StyleProperty, "FlatButton");
        // A Binding passed as content is bound to the button's content; any other object, such as
        // a string, is set as a fixed value.
        if (content is BindingBase binding)
        {
            button.SetBinding(ContentControl.ContentProperty, binding);
        }
        else
        {
            button.SetValue(ContentControl.ContentProperty, content);
        }

        button.SetBinding(FrameworkElement.TagProperty, tag);
        if (automationNamePath is not null)
        {
            // The accessible name comes from a property of the row, so screen readers can tell
            // apart buttons that show the same caption on different cards.
            button.SetBinding(AutomationProperties.NameProperty, new Binding(automationNamePath));
        }

        button.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        // AddHandler on the factory attaches the click handler to every button the template
        // creates.
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }

    private static void PlainList(ListBox list, DataTemplate template)
    {
        list.ItemTemplate = template;
        // A transparent background and zero border let the list show the card behind it.
        list.Background = Brushes.Transparent;
        list.BorderThickness = new Thickness(0);
        // Stretching item content lets each row template use the full list width, which its
        // right-docked parts need to line up at the right edge.
        list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Disabling horizontal scrolling makes rows measure to the list width, so long names trim
        // instead of scrolling sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
    }

    /// <summary>
    /// A backdrop grid with one centred card holding content; buttons end in an Actions row.
    /// </summary>
    private static Grid Dialog(Grid dialog, double width, params UIElement[] content)
    {
        var stack = Stack(content);
        // The loop starts at index 1, so the first child never gets a margin. Each later child
        // whose margin still equals the default zero thickness gets a 10-unit top gap, and a
        // margin of zero set on purpose counts as unset too.
        for (var index = 1; index < stack.Children.Count; index++)
        {
            if (stack.Children[index] is FrameworkElement element && element.Margin == default)
            {
                element.Margin = new Thickness(0, 10, 0, 0);
            }
        }

        // The card is centred on the backdrop at the given width with 24 units of padding.
        var card = Card(new Border { Width = width, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, stack, 24);
        card.SetResourceReference(EffectProperty, "HeroCardShadow");
        // The backdrop brush fills the whole dialog grid, so the grid also catches clicks meant
        // for the window behind it.
        dialog.SetResourceReference(Panel.BackgroundProperty, "DialogBackdropBrush");
        return Fill(dialog, card);
    }

    private static StackPanel Actions(params Button[] buttons)
    {
        var row = Row(buttons);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 20, 0, 0);
        // Skip(1) leaves the first button without a left margin. A one-button row gets no margins
        // from the loop, and any margin set earlier on the later buttons is overwritten.
        foreach (var button in buttons.Skip(1))
        {
            button.Margin = new Thickness(8, 0, 0, 0);
        }

        return row;
    }

    private static Border Note(params UIElement[] lines)
    {
        // The note's own 12-unit top margin keeps Dialog from replacing it with 10.
        var note = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0), Child = Stack(lines) };
        note.SetResourceReference(Border.BackgroundProperty, "SurfaceStrongBrush");
        return note;
    }

    private static Border Section(string title, params UIElement[] children)
    {
        var stack = Stack(children);
        // The margins are set before the title is inserted at index 0, so the title itself stays
        // without a top gap.
        foreach (var child in stack.Children.OfType<FrameworkElement>().Where(child => child.Margin == default))
        {
            child.Margin = new Thickness(0, 8, 0, 0);
        }

        stack.Children.Insert(0, Caption(title, 15, "InkBrush", bold: true));
        // Each section card carries 14 units above it, which spaces the sections in the settings
        // stack.
        return Gap(Card(new Border(), stack), top: 14);
    }

    private static Border Tile(string caption, TextBlock value, TextBlock? subText = null)
    {
        // The caption sits above a 20-point bold value, with an optional muted sub-line added only
        // when subText is given.
        var tile = Stack(Caption(caption, 12), Styled(value, 20, bold: true));
        if (subText is not null)
        {
            tile.Children.Add(Styled(subText, 11, "MutedBrush"));
        }

        // The 4-unit side margins here are what the -4 margins on the KPI and snapshot grids
        // cancel.
        return Gap(Card(new Border(), tile, 14), left: 4, right: 4);
    }

    /// <summary>
    /// The caption is fixed text while the value is a field that other code fills; the pair is
    /// spaced 10 units from whatever comes before it.
    /// </summary>
    private static StackPanel Field(string caption, TextBlock value) =>
        Gap(Stack(Caption(caption, 11), Styled(value, 13, wrap: true)), top: 10);

    private static Border SecurityCard(Border card, TextBlock glyph, string title, TextBlock? detail = null)
    {
        var text = Stack(Caption(title, 13, "InkBrush", bold: true));
        if (detail is not null)
        {
            text.Children.Add(Styled(detail, 12, "MutedBrush", wrap: true));
        }

        // The glyph is docked left with a 10-unit gap, and the title and optional detail stack
        // fills the rest of the card.
        return Card(card, Dock(Docked(Gap(Styled(glyph, 16, bold: true), right: 10), DockSide.Left), text), 12);
    }

    private static DockPanel DiagnosticRow(TextBlock icon, TextBlock label, TextBlock status)
    {
        // Every diagnostic icon shows the same filled circle character.
        Styled(icon, 10).Text = "●";
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The status is docked right before the label is added, so the label fills the middle and,
        // having no wrap, trims with an ellipsis when space runs short.
        return Gap(Dock(
            Docked(Gap(icon, right: 8), DockSide.Left),
            Docked(Gap(Styled(status, 12, "MutedBrush", bold: true), left: 8), DockSide.Right),
            Styled(label, 12)), top: 8);
    }

    private static void TwoCardGrid(Grid grid, Border first, Border second)
    {
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The second row has zero height and both cards sit in row 0, one per column.
        AddRows(grid, GridLength.Auto, new GridLength(0));
        Fill(grid, first, Place(second, 0, 1));
    }

    private static void AddRows(Grid grid, params GridLength[] heights)
    {
        // Rows are appended after any the grid already has, in the order given.
        foreach (var height in heights)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }
    }

    private static Button NavButton(Button button, string caption)
    {
        // The stretch alignment on the next line makes each nav button span the sidebar width,
        // with 4 units between buttons.
        Styled(button, caption, "SidebarButton").Margin = new Thickness(0, 0, 0, 4);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>
    /// A square glyph button in the sidebar style; content is a glyph string or an element.
    /// </summary>
    private static Button IconButton(Button button, object content, string toolTip)
    {
        // Styled is called with a null caption so the content set on the next line is not
        // overwritten by a caption.
        Styled(button, null, "SidebarButton");
        button.Content = content;
        button.ToolTip = toolTip;
        // The glyph font set on the button is inherited by a TextBlock inside an element passed as
        // content, which is how the notifications bell renders.
        button.FontFamily = new FontFamily(GlyphFontName);
        button.FontSize = 14;
        button.Padding = new Thickness(10, 8, 10, 8);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Margin = new Thickness(2, 0, 0, 0);
        return button;
    }

    /// <summary>
    /// Gives a button its style by resource key, and its caption unless the code sets it.
    /// </summary>
    private static Button Styled(Button button, string? caption, string styleKey = "FlatButton")
    {
        if (caption is not null)
        {
            button.Content = caption;
        }

        // The style is looked up through resources, so any dictionary that defines the key
        // supplies it.
        button.SetResourceReference(StyleProperty, styleKey);
        return button;
    }

    private static TextBlock Styled(TextBlock text, double size, string brushKey = "InkBrush", bool bold = false, bool wrap = false)
    {
        text.FontSize = size;
        // The brush key defaults to InkBrush, so text styled without one takes the main ink
        // colour.
        text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        if (bold)
        {
            text.FontWeight = FontWeights.SemiBold;
        }

        // Properties are only ever set, never cleared: a TextBlock styled once without wrap and
        // then again with wrap keeps the ellipsis trimming from the first call.
        if (wrap)
        {
            text.TextWrapping = TextWrapping.Wrap;
        }
        else
        {
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        return text;
    }

    /// <summary>
    /// A width of NaN means automatic width. Centring vertically keeps captions level with taller
    /// neighbours in horizontal rows and DockPanels.
    /// </summary>
    private static TextBlock Caption(string text, double size = 12, string brushKey = "MutedBrush", bool bold = false, bool wrap = false, double width = double.NaN) =>
        Styled(new TextBlock { Text = text, Width = width, VerticalAlignment = VerticalAlignment.Center }, size, brushKey, bold, wrap);

    private static Border Card(Border border, UIElement child, double padding = 16)
    {
        border.BorderThickness = new Thickness(1);
        border.CornerRadius = new CornerRadius(14);
        border.Padding = new Thickness(padding);
        border.Child = child;
        // Every card gets the same 1-unit border, radius 14 and surface brushes; only the padding
        // varies.
        return Brushed(border, "SurfaceBrush", "LineBrush");
    }

    private static Border Brushed(Border border, string backgroundKey, string borderKey)
    {
        border.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        border.SetResourceReference(Border.BorderBrushProperty, borderKey);
        return border;
    }

    private static Border Pill(Border pill, params UIElement[] children)
    {
        // Pill sets only shape, padding and row content, and leaves the background to other code.
        pill.CornerRadius = new CornerRadius(12);
        pill.Padding = new Thickness(10, 4, 10, 4);
        pill.VerticalAlignment = VerticalAlignment.Center;
        pill.Child = Row(children);
        return pill;
    }

    private static Ellipse Dot(Ellipse dot)
    {
        // The 8-unit dot keeps a 6-unit gap before the text that follows it, and its fill is left
        // to other code.
        dot.Width = dot.Height = 8;
        dot.Margin = new Thickness(0, 0, 6, 0);
        dot.VerticalAlignment = VerticalAlignment.Center;
        return dot;
    }

    private static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel(), children);

    private static StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);

    private static DockPanel Dock(params UIElement[] children) => Fill(new DockPanel(), children);

    /// <summary>
    /// A WPF element can have only one parent, so adding a field element that is already in a panel
    /// throws. The build methods therefore work only once per window instance.
    /// </summary>
    private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    private static T Docked<T>(T element, DockSide dock) where T : UIElement
    {
        // Dock is an attached property and has an effect only when the element's parent is a
        // DockPanel.
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static T Gap<T>(T element, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        // The whole margin is replaced, and sides not given become zero, so Gap overwrites any
        // margin set earlier.
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    private static T Place<T>(T element, int row, int column, int rowSpan = 1, int columnSpan = 1) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        // Both spans are set every time, so placing an element again without a span resets an
        // earlier span to 1.
        Grid.SetRowSpan(element, rowSpan);
        Grid.SetColumnSpan(element, columnSpan);
        return element;
    }
}
