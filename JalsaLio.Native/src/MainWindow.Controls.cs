/*
 * Builds every control of the main window and connects their events: the sidebar, top bar,
 * notifications popup, the five views, the capture viewer, the dialog overlays and the toast
 * banner. Each control is a field created by its own initializer, so all of them exist before any
 * constructor body runs and InitializeComponent can attach handlers without null checks.
 * InitializeComponent then subscribes the window's handler methods to Click, mouse, selection,
 * date, text and size events. Several handlers are shared by more than one control, so the same
 * action is reachable from different places in the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using JalsaLio.Native.Controls;

namespace JalsaLio.Native;

public partial class MainWindow : Window
{
    // Window chrome and sidebar
    internal Border WindowOuterBorder = new();
    /// <summary>
    /// Internal fields like this one are not readonly, so any code in the assembly can assign a new
    /// control to them. A handler attached in InitializeComponent stays on the instance that
    /// existed when it ran, so a control assigned afterwards receives no events until its handlers
    /// are attached again.
    /// </summary>
    internal Grid WindowContentGrid = new();
    /// <summary>
    /// A new ScaleTransform starts with ScaleX and ScaleY at 1, so it leaves its target unchanged
    /// until one of those values is set.
    /// </summary>
    internal ScaleTransform WorkspaceScaleTransform = new();
    /// <summary>
    /// A new ColumnDefinition has a width of one star, so this column shares the remaining space
    /// equally with any other star columns until its Width is changed.
    /// </summary>
    internal ColumnDefinition SidebarColumn = new();
    internal Button DashboardButton = new();
    internal Button DevicesButton = new();
    internal Button FilesButton = new();
    internal Button SettingsButton = new();
    internal Button AboutButton = new();
    internal TextBlock SidebarVersionText = new();
    internal TextBlock SidebarTaglineText = new();

    // Top bar
    internal Grid TopBarGrid = new();
    internal Border TopBarTelemetryChip = new();
    internal TextBlock ConnectedCountText = new();
    internal TextBlock TopBarPortDot = new();
    internal TextBlock TopBarPortText = new();
    internal TextBlock TopBarDateDot = new();
    internal TextBlock TopBarDateText = new();
    internal TextBlock TopBarUptimeDot = new();
    internal TextBlock TopBarUptimeText = new();
    internal StackPanel TopBarRightControlsPanel = new();
    internal Border ServerStatusPill = new();
    internal Ellipse ServerStatusDot = new();
    internal TextBlock ServerStatusText = new();
    /// <summary>
    /// Clicking this button and clicking DevicesReceiverToggleButton both run the same ToggleServer
    /// handler, so the top bar and the devices view start or stop the receiver by the same path.
    /// </summary>
    internal Button ServerToggleButton = new();
    internal Button HeaderNotificationsButton = new();
    internal Ellipse HeaderNotificationsDot = new();
    internal Button HeaderThemeButton = new();
    internal TextBlock HeaderThemeGlyph = new();
    internal Button HeaderHelpButton = new();
    /// <summary>
    /// The private buttons are readonly, so their references cannot change after construction and
    /// the Click handlers wired in InitializeComponent always belong to these same instances.
    /// </summary>
    private readonly Button minimizeWindowButton = new();
    internal Button MaximizeWindowButton = new();
    private readonly Button closeWindowButton = new();

    // Notifications popup
    internal Popup NotificationsPopup = new();
    internal Border NotificationsPopupBorder = new();
    /// <summary>
    /// This is also an identity transform until changed, at scale 1 on both axes.
    /// </summary>
    internal ScaleTransform PopupScaleTransform = new();
    /// <summary>
    /// This button and clearActivityButton on the dashboard both call ClearActivityView, so the
    /// activity list can be cleared from the popup or from the dashboard card.
    /// </summary>
    private readonly Button popupClearActivityButton = new();
    internal TextBlock NotificationsEmptyText = new();
    internal ListBox PopupActivityList = new();
    private readonly Button popupJumpToDashboardButton = new();

    // Content host
    internal TextBlock CurrentViewBreadcrumbText = new();
    internal ScrollViewer ContentScrollViewer = new();
    internal Grid ContentRoot = new();

    // Dashboard view
    internal Grid DashboardView = new();
    internal Grid DashboardHeader = new();
    internal ColumnDefinition DashboardHeaderChipsColumn = new();
    internal TextBlock DashboardGreetingText = new();
    internal TextBlock DashboardSummaryText = new();
    internal ItemsControl AddressList = new();
    internal Grid DashboardContentGrid = new();
    internal Grid DashboardSplitGrid = new();
    internal RowDefinition DashboardSplitBottomRow = new();
    internal ColumnDefinition DashboardLeftColumn = new();
    internal ColumnDefinition DashboardRightColumn = new();
    internal Border DashboardLatestCard = new();
    internal TextBlock LatestAckStatusText = new();
    internal ColumnDefinition DashboardPreviewColumn = new();
    internal Border DashboardPreviewBorder = new();
    internal Grid LatestImageViewport = new();
    internal TextBlock EmptyFeedText = new();
    /// <summary>
    /// An Image with no Source draws nothing, so this control stays blank until a bitmap is
    /// assigned.
    /// </summary>
    internal Image LatestImage = new();
    internal TextBlock LatestFileNameText = new();
    internal TextBlock LastCaptureText = new();
    internal TextBlock LatestCategoryText = new();
    internal TextBlock LatestSavedMetaText = new();
    internal TextBlock LastResolutionText = new();
    private readonly Button openLatestCaptureButton = new();
    private readonly Button revealLatestCaptureButton = new();
    internal Border DashboardActivityCard = new();
    private readonly Button clearActivityButton = new();
    internal TextBlock ActivityCountText = new();
    internal ListBox ActivityList = new();
    /// <summary>
    /// With Rows and Columns left at 0, a UniformGrid works out a near-square layout from its child
    /// count: four children give two columns and two rows, and five give three columns and two
    /// rows.
    /// </summary>
    internal UniformGrid DashboardKpiGrid = new();
    internal TextBlock ImagesReceivedText = new();
    internal TextBlock BytesReceivedText = new();
    internal TextBlock LastCaptureTimeText = new();
    internal TextBlock ReceiverHealthText = new();

    // Devices view
    internal StackPanel DevicesView = new();
    internal Grid DevicesHeader = new();
    internal Border DevicesReceiverIconPanel = new();
    internal TextBlock DevicesReceiverIcon = new();
    internal TextBlock DevicesReceiverNameText = new();
    internal Border DevicesReceiverStatusPill = new();
    internal Ellipse DevicesReceiverStatusDot = new();
    internal TextBlock DevicesReceiverStatusText = new();
    internal TextBlock DevicesReceiverNetworkText = new();
    internal TextBlock DevicesReceiverStorageText = new();
    /// <summary>
    /// This button shares ToggleServer with ServerToggleButton in the top bar.
    /// </summary>
    internal Button DevicesReceiverToggleButton = new();
    internal Button DevicesBlockedSummaryButton = new();
    private readonly Button refreshDevicesButton = new();
    internal Button DevicesCapacityLinkButton = new();
    internal Border DevicesCapacityBadge = new();
    internal TextBlock DevicesCapacityText = new();
    internal TextBlock DevicesCapacityExplanationText = new();
    internal Grid DevicesContentGrid = new();
    internal Border DeviceEmptyState = new();
    /// <summary>
    /// This list and BlockedDeviceList both raise SizeChanged into ResizeDeviceCards, so that
    /// handler runs for either list and only its sender argument tells the two apart.
    /// </summary>
    internal ItemsControl DeviceList = new();
    internal StackPanel BlockedDevicesSection = new();
    internal TextBlock BlockedDevicesCountText = new();
    internal ItemsControl BlockedDeviceList = new();

    // Files view
    internal Grid FilesView = new();
    internal Grid FilesHeaderGrid = new();
    internal ColumnDefinition FilesHeaderActionsColumn = new();
    internal TextBlock FilesCurrentDateText = new();
    internal WrapPanel FilesHeaderActionsPanel = new();
    internal TextBlock TotalImagesCounter = new();
    private readonly Button refreshFilesButton = new();
    private readonly Button exportCapturesButton = new();
    private readonly Button openFilesFolderButton = new();
    private readonly Button clearFeedButton = new();
    internal Grid FilesSplitGrid = new();
    internal ColumnDefinition FilesListColumn = new();
    internal ColumnDefinition FilesPreviewColumn = new();
    internal Button FilesFilterAllButton = new();
    internal Button FilesFilterTodayButton = new();
    internal Button FilesFilterYesterdayButton = new();
    internal Button FilesFilterCustomButton = new();
    internal Border FilesCustomDatePanel = new();
    /// <summary>
    /// A new DatePicker has a null SelectedDate, so handlers of the custom range must allow for one
    /// or both ends being empty. Both pickers report changes to the one CustomDateFilterChanged
    /// handler.
    /// </summary>
    internal DatePicker CustomFromDatePicker = new();
    internal DatePicker CustomToDatePicker = new();
    internal TextBlock CustomRangeSummaryText = new();
    private readonly Button customLast7DaysButton = new();
    private readonly Button customLast30DaysButton = new();
    /// <summary>
    /// A change of selection in this list calls PreviewSelectedFile. WPF also raises
    /// SelectionChanged when the selected item is removed or the items are replaced, so that
    /// handler can see an empty selection.
    /// </summary>
    internal ListBox FileList = new();
    internal Border FilesEmptyState = new();
    /// <summary>
    /// Pressing the left button on this card calls ShowSelectedFileViewerOnDoubleClick and
    /// releasing it calls ToggleFilePreviewZoom. A single click therefore reaches both handlers,
    /// the press first.
    /// </summary>
    internal Border FilePreviewCard = new();
    internal Grid FilePreviewViewport = new();
    internal TextBlock EmptyFilePreviewText = new();
    internal Image FilePreviewImage = new();
    internal TextBlock FileDetailsText = new();

    // Settings view
    internal Grid SettingsView = new();
    internal Button ThemeLightButton = new();
    internal Button ThemeDarkButton = new();
    internal TextBlock StoragePathText = new();
    internal TextBlock CaptureSubfolderLabel = new();
    internal TextBlock CaptureSubfolderText = new();
    private readonly Button chooseCaptureSubfolderButton = new();
    private readonly Button chooseStorageFolderButton = new();
    private readonly Button settingsOpenFilesFolderButton = new();
    /// <summary>
    /// A new CheckBox is unchecked, so Checked fires on the first tick. Both Checked and Unchecked
    /// are routed to StayInTrayChanged, which must read IsChecked to learn the new state.
    /// </summary>
    internal CheckBox StayInTrayCheckBox = new();

    // About view
    internal Grid AboutView = new();
    internal Grid AboutHeroGrid = new();
    internal Ellipse AboutSignalNode = new();
    internal StackPanel AboutHeroIdentity = new();
    internal TextBlock AppVersionText = new();
    internal TextBlock AppBuildText = new();
    internal TextBlock AboutEditionText = new();
    private readonly Button copySupportInfoButton = new();
    private readonly Button openWebsiteButton = new();
    internal Border AboutSupportFeedback = new();
    internal TextBlock AboutSupportFeedbackIcon = new();
    internal TextBlock AboutSupportFeedbackText = new();
    internal Border AboutHeroStatusCard = new();
    internal Border AboutAssuranceBadge = new();
    internal TextBlock AboutAssuranceBadgeGlyph = new();
    internal Border AboutReceiverPill = new();
    internal Ellipse AboutReceiverDot = new();
    internal TextBlock AboutReceiverStatusText = new();
    internal TextBlock AboutUptimeText = new();
    /// <summary>
    /// This UniformGrid also sizes itself from its child count while Rows and Columns are 0.
    /// </summary>
    internal UniformGrid AboutSnapshotGrid = new();
    internal TextBlock AboutTrustedDevicesText = new();
    internal TextBlock AboutTrustedDevicesSubText = new();
    internal TextBlock AboutConnectedDevicesText = new();
    internal TextBlock AboutConnectedDevicesSubText = new();
    internal TextBlock AboutDataReceivedText = new();
    internal TextBlock AboutDataReceivedSubText = new();
    internal TextBlock AboutProtocolText = new();
    internal TextBlock AboutProtocolSubText = new();
    internal Border SecurityGradePill = new();
    internal TextBlock SecurityGradeIcon = new();
    internal TextBlock SecurityGradeText = new();
    internal Grid AboutSecurityChecksGrid = new();
    internal Border SecurityCheckCardTransport = new();
    internal TextBlock SecurityCheckTransport = new();
    internal Border SecurityCheckCardIdentity = new();
    internal TextBlock SecurityCheckIdentity = new();
    internal TextBlock SecurityIdentityDetail = new();
    internal Border SecurityCheckCardSigning = new();
    internal TextBlock SecurityCheckSigning = new();
    internal Border SecurityCheckCardIntegrity = new();
    internal TextBlock SecurityCheckIntegrity = new();
    internal Border SecurityCheckCardTrustStore = new();
    internal TextBlock SecurityCheckTrustStore = new();
    internal TextBlock SecurityTrustStoreDetail = new();
    internal Border SecurityCheckCardHeartbeat = new();
    internal TextBlock SecurityCheckHeartbeat = new();
    /// <summary>
    /// DiagnosticsRefreshButton is internal, so code elsewhere in the assembly can reach it, and
    /// each click runs RefreshDiagnostics.
    /// </summary>
    internal Button DiagnosticsRefreshButton = new();
    internal Grid AboutDiagnosticsGrid = new();
    internal Border AboutNetworkDiagnosticsCard = new();
    internal TextBlock DiagTcpIcon = new();
    internal TextBlock DiagTcpLabel = new();
    internal TextBlock DiagTcpStatus = new();
    internal TextBlock DiagDiscoveryIcon = new();
    internal TextBlock DiagDiscoveryLabel = new();
    internal TextBlock DiagDiscoveryStatus = new();
    internal TextBlock DiagHeartbeatIcon = new();
    internal TextBlock DiagHeartbeatLabel = new();
    internal TextBlock DiagHeartbeatStatus = new();
    internal TextBlock DiagNetworkIcon = new();
    internal TextBlock DiagNetworkStatus = new();
    internal Border AboutContinuityDiagnosticsCard = new();
    internal TextBlock DiagStorageIcon = new();
    internal TextBlock DiagStorageStatus = new();
    internal TextBlock DiagTrustStoreIcon = new();
    internal TextBlock DiagTrustStoreStatus = new();
    internal TextBlock DiagRecoveryIcon = new();
    internal TextBlock DiagRecoveryStatus = new();
    internal TextBlock DiagSessionIcon = new();
    internal TextBlock DiagSessionStatus = new();
    internal Grid AboutEnvironmentGrid = new();
    internal Border AboutEnvironmentCard = new();
    internal TextBlock SystemNameText = new();
    internal TextBlock AboutArchitectureText = new();
    internal TextBlock AboutRuntimeText = new();
    internal Border AboutDeploymentCard = new();
    internal TextBlock DeployInstallTypeText = new();
    internal TextBlock DeployExePathText = new();
    internal TextBlock DeployConfigPathText = new();
    internal TextBlock DeployStoragePathText = new();
    internal TextBlock DeployMutexText = new();
    internal Grid AboutCommitmentsGrid = new();
    internal Border AboutCapabilitiesCard = new();
    internal TextBlock AboutCapabilitiesText = new();
    internal Border AboutDataCommitmentsCard = new();
    internal Button LicensesToggleButton = new();
    internal StackPanel LicensesDetailPanel = new();
    internal TextBlock AboutCopyrightText = new();

    // Capture viewer overlay
    internal Grid CaptureViewer = new();
    /// <summary>
    /// The capture viewer header holds the title, the meta text and the scan and close buttons. The
    /// scan button opens the test QR scan dialog directly from the viewer.
    /// </summary>
    internal DockPanel CaptureViewerHeader = new();
    internal TextBlock CaptureViewerTitle = new();
    internal TextBlock CaptureViewerMeta = new();
    internal Button CaptureViewerScanQrButton = new();
    private readonly Button closeCaptureViewerButton = new();
    internal Grid CaptureViewerViewportContainer = new();
    internal Border CaptureViewerBox = new();
    /// <summary>
    /// This viewport gets wheel, left-press, move and left-release events. The press, move and
    /// release handlers are called in that order during one drag with the left button, and the
    /// wheel goes to the ZoomPreviewImage handler that the dashboard and file preview viewports use
    /// too.
    /// </summary>
    internal Grid CaptureViewerViewport = new();
    internal TextBlock CaptureViewerEmptyText = new();
    internal Image CaptureViewerImage = new();

    // Link device dialog
    internal Grid LinkDeviceDialog = new();
    /// <summary>
    /// The card and the LinkDeviceDialog grid each have their own MouseLeftButtonDown handler, so a
    /// press on the card and a press on the backdrop can be handled differently.
    /// </summary>
    internal Border LinkDeviceCard = new();
    internal ScaleTransform LinkDialogScaleTransform = new();
    /// <summary>
    /// A new TranslateTransform has X and Y at 0, so it does not move the card until an offset is
    /// set.
    /// </summary>
    internal TranslateTransform LinkDialogTranslateTransform = new();
    internal Border LinkCapacityBadge = new();
    internal TextBlock LinkCapacityText = new();
    internal Button LinkDialogCloseButton = new();
    internal Border LinkStatePill = new();
    internal Ellipse LinkStateDot = new();
    internal TextBlock LinkStateText = new();
    private readonly Button rotatePairingKeyButton = new();
    internal Image PairingQrImage = new();
    internal QrParticleRevealControl QrParticleReveal = new();
    internal TextBlock PairingKeyText = new();
    internal Button CopyPairingCodeButton = new();
    internal TextBlock LinkPrimaryAddressText = new();

    // Clear feed dialog
    internal Grid ClearFeedDialog = new();
    private readonly Button cancelClearFeedButton = new();
    private readonly Button confirmClearFeedButton = new();

    // Unblock device dialog
    internal Grid UnblockDeviceDialog = new();
    internal TextBlock UnblockDialogTitleText = new();
    internal TextBlock UnblockDialogSubtitleText = new();
    internal TextBlock UnblockDialogBlockedAtText = new();
    internal TextBlock UnblockDialogStatsText = new();
    internal TextBlock UnblockDialogFingerprintText = new();
    internal Border UnblockDialogNoticePanel = new();
    internal TextBlock UnblockDialogNoticeText = new();
    private readonly Button cancelUnblockButton = new();
    internal Button UnblockAndScanQrButton = new();
    internal Button UnblockAndRestoreButton = new();

    // Stop receiver dialog
    internal Grid StopReceiverDialog = new();
    internal TextBlock StopDialogDeviceCountText = new();
    private readonly Button cancelStopReceiverButton = new();
    private readonly Button confirmStopReceiverButton = new();

    // Device action dialog
    internal Grid DeviceActionDialog = new();
    internal TextBlock DeviceActionKickerText = new();
    internal TextBlock DeviceActionTitleText = new();
    internal TextBlock DeviceActionBodyText = new();
    internal TextBlock DeviceActionNoteLabelText = new();
    internal TextBlock DeviceActionNoteText = new();
    internal Button DeviceActionCancelButton = new();
    internal Button DeviceActionConfirmButton = new();

    // Test QR scan dialog
    internal Grid TestQrScanDialog = new();
    /// <summary>
    /// The text box is wired for both KeyDown and TextChanged. TextChanged also reports pasted or
    /// programmatically set text, which KeyDown does not.
    /// </summary>
    internal TextBox TestQrScanTextBox = new();
    internal TextBlock TestQrScanFormatHintText = new();
    private readonly Button cancelTestQrScanButton = new();
    internal Button ConfirmTestQrScanButton = new();

    // QR scanner dialog
    internal Grid QrScannerDialog = new();
    /// <summary>
    /// This header button and closeQrScannerFooterButton both call CloseQrScannerDialog, so either
    /// way of closing the dialog runs the same code.
    /// </summary>
    private readonly Button closeQrScannerHeaderButton = new();
    internal Border QrDialogStatusCard = new();
    internal Border QrDialogStatusPill = new();
    internal Ellipse QrDialogStatusDot = new();
    internal TextBlock QrDialogStatusText = new();
    internal TextBlock QrDialogDeviceNameText = new();
    internal TextBlock QrDialogModeText = new();
    internal Button DetectQrScannerButton = new();
    internal Button OpenTestQrScanButton = new();
    private readonly Button closeQrScannerFooterButton = new();

    // Help guide dialog
    internal Grid HelpGuideDialog = new();
    private readonly Button helpGoToAboutButton = new();
    private readonly Button closeHelpGuideButton = new();

    // QR rename toast
    internal Border QrRenameToastBanner = new();
    /// <summary>
    /// The glyph and the text of the rename toast are separate text blocks inside
    /// QrRenameToastBanner, so each can be set on its own.
    /// </summary>
    internal TextBlock QrRenameToastGlyph = new();
    internal TextBlock QrRenameToastText = new();

    /// <summary>
    /// Subscribes the window's handlers to the controls created by the field initializers. Each +=
    /// adds one more subscription, so calling this twice would make every event run its handler
    /// twice. For example, one click on DashboardButton would then call ShowDashboard two times.
    /// Some handlers are deliberately attached to more than one source, such as ZoomPreviewImage on
    /// three viewports and OpenFilesFolder on two buttons. Those handlers receive the sender and
    /// must not assume a particular control raised the event.
    /// </summary>
    private void InitializeComponent()
    {
        // Sidebar navigation
        DashboardButton.Click += ShowDashboard;
        DevicesButton.Click += ShowDevices;
        FilesButton.Click += ShowFiles;
        SettingsButton.Click += ShowSettings;
        AboutButton.Click += ShowAbout;

        // Top bar
        ServerToggleButton.Click += ToggleServer;
        HeaderNotificationsButton.Click += ToggleNotificationsPopup;
        HeaderThemeButton.Click += ToggleTheme;
        HeaderHelpButton.Click += ShowHelpGuide;
        minimizeWindowButton.Click += MinimizeWindow;
        MaximizeWindowButton.Click += ToggleMaximizeWindow;
        closeWindowButton.Click += CloseWindow;

        // Notifications popup
        popupClearActivityButton.Click += ClearActivityView;
        popupJumpToDashboardButton.Click += JumpToDashboardFromPopup;

        // Dashboard
        DashboardPreviewBorder.MouseLeftButtonDown += ShowLatestCaptureViewerOnDoubleClick;
        DashboardPreviewBorder.MouseLeftButtonUp += ShowLatestCaptureViewer;
        LatestImageViewport.MouseWheel += ZoomPreviewImage;
        openLatestCaptureButton.Click += OpenLatestCaptureFromButton;
        revealLatestCaptureButton.Click += RevealLatestCaptureFromButton;
        clearActivityButton.Click += ClearActivityView;

        // Devices
        DevicesReceiverToggleButton.Click += ToggleServer;
        DevicesBlockedSummaryButton.Click += FocusBlockedDevicesSection;
        refreshDevicesButton.Click += RefreshDevices;
        DevicesCapacityLinkButton.Click += ShowLink;
        DeviceList.SizeChanged += ResizeDeviceCards;
        BlockedDeviceList.SizeChanged += ResizeDeviceCards;

        // Files
        refreshFilesButton.Click += RefreshFiles;
        exportCapturesButton.Click += ExportCapturesXlsx;
        openFilesFolderButton.Click += OpenFilesFolder;
        clearFeedButton.Click += ClearFeedView;
        FilesFilterAllButton.Click += SelectCapturesDayFilterAll;
        FilesFilterTodayButton.Click += SelectCapturesDayFilterToday;
        FilesFilterYesterdayButton.Click += SelectCapturesDayFilterYesterday;
        FilesFilterCustomButton.Click += SelectCapturesDayFilterCustom;
        CustomFromDatePicker.SelectedDateChanged += CustomDateFilterChanged;
        CustomToDatePicker.SelectedDateChanged += CustomDateFilterChanged;
        customLast7DaysButton.Click += ApplyCustomLast7Days;
        customLast30DaysButton.Click += ApplyCustomLast30Days;
        FileList.SelectionChanged += PreviewSelectedFile;
        FilePreviewCard.MouseLeftButtonDown += ShowSelectedFileViewerOnDoubleClick;
        FilePreviewCard.MouseLeftButtonUp += ToggleFilePreviewZoom;
        FilePreviewViewport.MouseWheel += ZoomPreviewImage;

        // Settings
        ThemeLightButton.Click += SelectLightTheme;
        ThemeDarkButton.Click += SelectDarkTheme;
        chooseCaptureSubfolderButton.Click += ChooseCaptureSubfolder;
        chooseStorageFolderButton.Click += ChooseStorageFolder;
        settingsOpenFilesFolderButton.Click += OpenFilesFolder;
        StayInTrayCheckBox.Checked += StayInTrayChanged;
        StayInTrayCheckBox.Unchecked += StayInTrayChanged;

        // About
        AboutView.SizeChanged += ResizeAboutLayout;
        copySupportInfoButton.Click += CopySupportInfo;
        openWebsiteButton.Click += OpenWebsite;
        DiagnosticsRefreshButton.Click += RefreshDiagnostics;
        LicensesToggleButton.Click += ToggleLicensesPanel;

        // Capture viewer
        CaptureViewerScanQrButton.Click += ShowTestQrScanDialog;
        closeCaptureViewerButton.Click += CloseCaptureViewer;
        CaptureViewerViewport.MouseWheel += ZoomPreviewImage;
        CaptureViewerViewport.MouseLeftButtonDown += CaptureViewerViewport_MouseDown;
        CaptureViewerViewport.MouseMove += CaptureViewerViewport_MouseMove;
        CaptureViewerViewport.MouseLeftButtonUp += CaptureViewerViewport_MouseUp;

        // Link device dialog
        LinkDeviceDialog.MouseLeftButtonDown += LinkDeviceDialogBackdrop_MouseLeftButtonDown;
        LinkDeviceCard.MouseLeftButtonDown += LinkDeviceCard_MouseLeftButtonDown;
        LinkDialogCloseButton.Click += CloseLinkDeviceDialogClick;
        rotatePairingKeyButton.Click += RotatePairingKey;
        CopyPairingCodeButton.Click += CopyPairingCode;

        // Clear feed dialog
        cancelClearFeedButton.Click += CancelClearFeed;
        confirmClearFeedButton.Click += ConfirmClearFeed;

        // Unblock device dialog
        cancelUnblockButton.Click += CancelUnblockDialog;
        UnblockAndScanQrButton.Click += ConfirmUnblockAndScanQr;
        UnblockAndRestoreButton.Click += ConfirmUnblockAndRestore;

        // Stop receiver dialog
        cancelStopReceiverButton.Click += CancelStopReceiver;
        confirmStopReceiverButton.Click += ConfirmStopReceiver;

        // Device action dialog
        DeviceActionCancelButton.Click += CancelDeviceActionDialog;
        DeviceActionConfirmButton.Click += ConfirmDeviceActionDialog;

        // Test QR scan dialog
        TestQrScanTextBox.KeyDown += TestQrScanTextBox_KeyDown;
        TestQrScanTextBox.TextChanged += TestQrScanTextBox_TextChanged;
        cancelTestQrScanButton.Click += CancelTestQrScan;
        ConfirmTestQrScanButton.Click += ConfirmTestQrScan;

        // QR scanner dialog
        closeQrScannerHeaderButton.Click += CloseQrScannerDialog;
        DetectQrScannerButton.Click += DetectQrScannersClick;
        OpenTestQrScanButton.Click += OpenTestQrScanFromReaderDialog;
        closeQrScannerFooterButton.Click += CloseQrScannerDialog;

        // Help guide dialog
        helpGoToAboutButton.Click += GoToAboutFromHelp;
        closeHelpGuideButton.Click += CloseHelpGuide;

        // Window content: sidebar, top bar, the five views and the overlays (MainWindow.Layout.cs)
        BuildWindowLayout();
    }
}
