/*
 * Builds the device page entirely in code: a scrolling column of cards with a capped width, whose
 * visibility, text and commands are bound to the view's DataContext through paths such as IsReady,
 * Operation and Facts. A second source is reached through FromShell, which reads paths from the
 * DataContext of the nearest ancestor Window. Home navigation, the settings toggle, the status-bar
 * progress flag and the restore flow come from that window-level source. Cards stack in the order
 * they are added to the root panel, and each has its own condition, so several can be visible at
 * once. Three elements are registered by name in a scope that is attached and completed only after
 * all of them are built.
 */
namespace Valdetec.Desktop.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

public sealed partial class DeviceView : UserControl
{
    /// <summary>
    /// Runs InitializeComponent first and then BuildLayout, so every control and binding on the
    /// page exists only once BuildLayout returns.
    /// </summary>
    public DeviceView()
    {
        // The markup is empty; the page is built in code.
        InitializeComponent();
        BuildLayout();
    }

    /// <summary>
    /// Creates the controls from top to bottom and adds each finished section to root, so the
    /// on-screen order is the order of the root.Children.Add calls below. The bindings are declared
    /// here but resolve only once the view has a DataContext, or, for FromShell paths, a Window
    /// ancestor.
    /// </summary>
    private void BuildLayout()
    {
        // Collects the names registered further down; it is attached to this view and completed at
        // the very end, after every Register call, because a completed scope takes no further
        // names.
        var nameScope = new NameScope();

        // MaxWidth 760 stops the column from stretching across wide windows; the margins give 32
        // units at the sides and 26 at top and bottom.
        var root = new StackPanel { Margin = new Thickness(32, 26, 32, 26), Spacing = 20, MaxWidth = 760 };
        // Wrapping root in a ScrollViewer lets the column grow taller than the window when many
        // cards are visible at once.
        Content = new ScrollViewer { Content = root };

        // Back to the home page
        var homeButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        homeButton.Classes.Add("quiet");
        // The command is read from the window, not the device: the resolved path is
        // DataContext.Devices.DeselectCommand on the nearest Window ancestor.
        homeButton.Bind(Button.CommandProperty, FromShell("Devices.DeselectCommand"));
        homeButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                new SymbolIcon { Symbol = Symbol.ArrowLeft, IconVariant = IconVariant.Regular, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Home", VerticalAlignment = VerticalAlignment.Center },
            },
        };
        root.Children.Add(homeButton);

        // Header with avatar, name and status pill
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 16 };
        var avatar = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(16) };
        // Tint.Fill and Tint.Glyph give the tile background and icon colour; if Tint is null, both
        // paths fail and the two properties fall back to their default values.
        avatar.Bind(Border.BackgroundProperty, new Binding("Tint.Fill"));
        var avatarIcon = new SymbolIcon
        {
            Symbol = Symbol.Phone,
            IconVariant = IconVariant.Filled,
            FontSize = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatarIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("Tint.Glyph"));
        avatar.Child = avatarIcon;
        header.Children.Add(avatar);

        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        // The avatar takes the Auto column 0 at its fixed 64-unit size, and the name and status
        // text fill the star column.
        Grid.SetColumn(headerText, 1);
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("display");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        headerText.Children.Add(title);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var subtitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("ModelLine"));
        statusRow.Children.Add(subtitle);

        var pill = new Border { VerticalAlignment = VerticalAlignment.Center };
        pill.Classes.Add("pill");
        // BindClass adds the class while the bound value is true and removes it when false, so the
        // pill can carry success, warning, both or neither at the same time.
        pill.BindClass("success", new Binding("IsReady"), null!);
        pill.BindClass("warning", new Binding("NeedsAttention"), null!);
        var statusIcon = new SymbolIcon { IconVariant = IconVariant.Regular, FontSize = 13 };
        statusIcon.Classes.Add("glyph");
        // StateSymbol supplies the icon shape, and StateText, bound just below, supplies the label
        // next to it.
        statusIcon.Bind(SymbolIcon.SymbolProperty, new Binding("StateSymbol"));
        var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusText.Bind(TextBlock.TextProperty, new Binding("StateText"));
        pill.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { statusIcon, statusText },
        };
        statusRow.Children.Add(pill);
        headerText.Children.Add(statusRow);
        header.Children.Add(headerText);
        root.Children.Add(header);

        // Error banner
        var errorBanner = new Border();
        errorBanner.Classes.Add("banner");
        errorBanner.Classes.Add("danger");
        // The banner hides only when Problem is null; an empty string still counts as not null and
        // would show the banner with no text.
        errorBanner.Bind(Visual.IsVisibleProperty, new Binding("Problem") { Converter = ObjectConverters.IsNotNull });
        var errorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        errorGrid.Children.Add(new SymbolIcon { Symbol = Symbol.ErrorCircle, IconVariant = IconVariant.Regular, FontSize = 16, VerticalAlignment = VerticalAlignment.Top });
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(errorText, 1);
        errorText.Bind(TextBlock.TextProperty, new Binding("Problem"));
        errorGrid.Children.Add(errorText);
        errorBanner.Child = errorGrid;
        root.Children.Add(errorBanner);

        // Backup in progress
        var backupCard = new Border();
        backupCard.Classes.Add("card");
        // Visible for as long as IsBackingUp is true, independently of the reconnect, trust and
        // ready cards below.
        backupCard.Bind(Visual.IsVisibleProperty, new Binding("IsBackingUp"));
        var backupGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        var backupTile = new Border { Child = new SymbolIcon { Symbol = Symbol.ArrowSync } };
        backupTile.Classes.Add("dialogTile");
        backupGrid.Children.Add(backupTile);

        var backupBody = new StackPanel { Spacing = 10 };
        Grid.SetColumn(backupBody, 1);
        var backupTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        backupTitle.Classes.Add("h2");
        // StringFormat inserts Name into the title: a Name of "Work phone" shows "Backing up Work
        // phone".
        backupTitle.Bind(TextBlock.TextProperty, new Binding("Name") { StringFormat = "Backing up {0}" });
        backupBody.Children.Add(backupTitle);

        var backupSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        backupSummary.Classes.Add("muted");
        // The empty fallback applies while Operation is null, so the summary line shows no text
        // until an operation exists.
        backupSummary.Bind(TextBlock.TextProperty, new Binding("Operation.Summary") { FallbackValue = "" });
        backupBody.Children.Add(backupSummary);

        var progressPanel = new StackPanel { Spacing = 7 };
        // Inverted window flag: true when the window is not showing its own status-bar progress.
        // FromShell returns a new Binding each call, so setting Converter and FallbackValue here
        // affects no other FromShell use.
        var shellProgressHidden = FromShell("IsStatusBarProgressVisible");
        shellProgressHidden.Converter = BoolConverters.Not;
        shellProgressHidden.FallbackValue = "True";
        // Shown only when both inputs are true. If HasOperation is true and
        // IsStatusBarProgressVisible is false, the panel appears; if the window already shows
        // progress in its status bar, this copy stays hidden.
        progressPanel.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("HasOperation"), shellProgressHidden },
        });
        // With Maximum 1, the bar spans Fraction values from 0 to 1: a Fraction of 0.25 fills a
        // quarter of the bar. MinWidth 0 lets it shrink with the column.
        var progressBar = new ProgressBar { Height = 4, MinWidth = 0, Maximum = 1 };
        // While Operation is null, the string fallbacks are converted to the property types,
        // leaving the bar indeterminate with a value of 0.
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("Operation.IsIndeterminate") { FallbackValue = "True" });
        progressBar.Bind(RangeBase.ValueProperty, new Binding("Operation.Fraction") { FallbackValue = "0" });
        progressPanel.Children.Add(progressBar);

        // The percentage sits in the Auto column at its natural width, and the detail text wraps
        // in the remaining space.
        var progressText = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        var percentText = new TextBlock();
        percentText.Classes.Add("caption");
        percentText.Classes.Add("numeric");
        percentText.Bind(TextBlock.TextProperty, new Binding("Operation.PercentText") { FallbackValue = "" });
        progressText.Children.Add(percentText);
        var currentItemText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(currentItemText, 1);
        currentItemText.Classes.Add("caption");
        currentItemText.Bind(TextBlock.TextProperty, new Binding("Operation.Detail") { FallbackValue = "" });
        progressText.Children.Add(currentItemText);
        progressPanel.Children.Add(progressText);
        backupBody.Children.Add(progressPanel);

        var stopBackupButton = new Button { HorizontalAlignment = HorizontalAlignment.Left, Content = "Stop backup" };
        // With no Operation, the button gets no command, and the CanStop fallback of False keeps
        // it hidden. It appears only for an operation that reports it can be stopped.
        stopBackupButton.Bind(Button.CommandProperty, new Binding("Operation.CancelCommand") { FallbackValue = null });
        stopBackupButton.Bind(Visual.IsVisibleProperty, new Binding("Operation.CanStop") { FallbackValue = "False" });
        ToolTip.SetTip(stopBackupButton, "Stops after the current file. Everything already copied is kept.");
        backupBody.Children.Add(stopBackupButton);
        backupGrid.Children.Add(backupBody);
        backupCard.Child = backupGrid;
        root.Children.Add(backupCard);

        // Waiting for the phone to be plugged back in
        var reconnectCard = new Border();
        reconnectCard.Classes.Add("card");
        // Visible while IsWaitingToReconnect is true; the title, message and button below all read
        // from the same DataContext.
        reconnectCard.Bind(Visual.IsVisibleProperty, new Binding("IsWaitingToReconnect"));
        var reconnectGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        var reconnectTile = new Border { Child = new SymbolIcon { Symbol = Symbol.PlugDisconnected } };
        reconnectTile.Classes.Add("dialogTile");
        reconnectTile.Classes.Add("warning");
        reconnectGrid.Children.Add(reconnectTile);

        var reconnectBody = new StackPanel { Spacing = 10 };
        Grid.SetColumn(reconnectBody, 1);
        var reconnectTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        reconnectTitle.Classes.Add("h2");
        // A Name of "Work phone" gives the title "Plug Work phone back in".
        reconnectTitle.Bind(TextBlock.TextProperty, new Binding("Name") { StringFormat = "Plug {0} back in" });
        reconnectBody.Children.Add(reconnectTitle);
        var reconnectMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        reconnectMessage.Classes.Add("muted");
        reconnectMessage.Bind(TextBlock.TextProperty, new Binding("ReconnectText"));
        reconnectBody.Children.Add(reconnectMessage);
        var stopWaitingButton = new Button { HorizontalAlignment = HorizontalAlignment.Left, Content = "Stop waiting" };
        // Uses the same Operation.CancelCommand as the backup card's stop button, but stays shown
        // for as long as this card is visible, with no CanStop condition.
        stopWaitingButton.Bind(Button.CommandProperty, new Binding("Operation.CancelCommand") { FallbackValue = null });
        reconnectBody.Children.Add(stopWaitingButton);
        reconnectGrid.Children.Add(reconnectBody);
        reconnectCard.Child = reconnectGrid;
        root.Children.Add(reconnectCard);

        // Trust prompt
        var trustCard = new Border();
        trustCard.Classes.Add("card");
        // NeedsTrust also shows the facts hint at the bottom of the page, so both appear together.
        trustCard.Bind(Visual.IsVisibleProperty, new Binding("NeedsTrust"));
        var trustBody = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(8, 18, 8, 18),
            MaxWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var trustIcon = new SymbolIcon
        {
            Symbol = Symbol.LockClosed,
            IconVariant = IconVariant.Regular,
            FontSize = 40,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // GetResourceObservable looks up AccentBrush from the icon's place in the tree and pushes
        // a new brush whenever that resource changes, for example on a theme switch.
        trustIcon.Bind(TemplatedControl.ForegroundProperty, trustIcon.GetResourceObservable("AccentBrush"));
        trustBody.Children.Add(trustIcon);
        var trustTitle = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        trustTitle.Classes.Add("h1");
        trustTitle.Bind(TextBlock.TextProperty, new Binding("TrustHeadline"));
        trustBody.Children.Add(trustTitle);
        var trustMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        trustMessage.Classes.Add("muted");
        trustMessage.Bind(TextBlock.TextProperty, new Binding("TrustDetail"));
        trustBody.Children.Add(trustMessage);
        var trustButton = new Button { HorizontalAlignment = HorizontalAlignment.Center, Content = "Ask my iPhone to trust this PC" };
        trustButton.Classes.Add("accent");
        // TrustCommand comes from the device DataContext, not from the window, unlike the settings
        // and restore commands.
        trustButton.Bind(Button.CommandProperty, new Binding("TrustCommand"));
        trustBody.Children.Add(trustButton);
        var trustNote = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Text = "Your iPhone briefly disconnects and reconnects after you trust it. That is normal.",
        };
        trustNote.Classes.Add("label");
        trustBody.Children.Add(trustNote);
        trustCard.Child = trustBody;
        root.Children.Add(trustCard);

        // Ready to back up
        var readyCard = new Border();
        readyCard.Classes.Add("card");
        // IsReady also drives the pill's success class and the restore options further down, so
        // these parts change together.
        readyCard.Bind(Visual.IsVisibleProperty, new Binding("IsReady"));
        var readyBody = new StackPanel { Spacing = 14 };
        var readyTile = new Border { Child = new SymbolIcon { Symbol = Symbol.ShieldCheckmark } };
        readyTile.Classes.Add("iconTile");
        readyTile.Classes.Add("header");
        readyTile.Classes.Add("green");
        var readyTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "Ready to back up" };
        readyTitle.Classes.Add("h2");
        readyBody.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { readyTile, readyTitle },
        });

        var backupInfo = new StackPanel { Spacing = 14 };
        // ShowsBackupPreferences also controls the automatic backup card further down, so both
        // hide and show together.
        backupInfo.Bind(Visual.IsVisibleProperty, new Binding("ShowsBackupPreferences"));
        var lastBackupText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        lastBackupText.Classes.Add("muted");
        lastBackupText.Bind(TextBlock.TextProperty, new Binding("LastBackupText"));
        // The text and its visibility read the same path, and a null LastBackupText collapses the
        // line rather than leaving an empty row.
        lastBackupText.Bind(Visual.IsVisibleProperty, new Binding("LastBackupText") { Converter = ObjectConverters.IsNotNull });
        backupInfo.Children.Add(lastBackupText);

        // Setting Name alone does not make a control built in code findable. Registering it in
        // nameScope is what lets a lookup for "EncryptionSwitchHint" on this view return it.
        var encryptionSwitchHint = new StackPanel { Name = "EncryptionSwitchHint", Spacing = 8 };
        nameScope.Register("EncryptionSwitchHint", encryptionSwitchHint);
        encryptionSwitchHint.Bind(Visual.IsVisibleProperty, new Binding("ShowsEncryptionSwitchHint"));
        var encryptionHintText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Turning backup encryption on or off, or changing its password, writes to your iPhone, so it is off until you turn on “Allow features that change your iPhone” in Settings.",
        };
        encryptionHintText.Classes.Add("label");
        encryptionSwitchHint.Children.Add(encryptionHintText);
        // CreateOpenSettingsButton returns a new button on every call, because one control can
        // have only one parent, and the restore hint needs its own copy.
        encryptionSwitchHint.Children.Add(CreateOpenSettingsButton());
        backupInfo.Children.Add(encryptionSwitchHint);
        readyBody.Children.Add(backupInfo);

        var encryptionWarning = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        // The warning icon and text appear only while EncryptionText is non-null; the same path
        // supplies the text shown beside the icon.
        encryptionWarning.Bind(Visual.IsVisibleProperty, new Binding("EncryptionText") { Converter = ObjectConverters.IsNotNull });
        var warningIcon = new SymbolIcon
        {
            Symbol = Symbol.Warning,
            IconVariant = IconVariant.Regular,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        warningIcon.Bind(TemplatedControl.ForegroundProperty, warningIcon.GetResourceObservable("WarningBrush"));
        encryptionWarning.Children.Add(warningIcon);
        var encryptionWarningText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(encryptionWarningText, 1);
        encryptionWarningText.Classes.Add("muted");
        encryptionWarningText.Bind(TextBlock.TextProperty, new Binding("EncryptionText"));
        encryptionWarning.Children.Add(encryptionWarningText);
        readyBody.Children.Add(encryptionWarning);

        var backUpButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        backUpButton.Classes.Add("accent");
        // The button's enabled state follows the bound command's CanExecute, so BackUpCommand
        // decides when a backup can start.
        backUpButton.Bind(Button.CommandProperty, new Binding("BackUpCommand"));
        backUpButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new SymbolIcon { Symbol = Symbol.ArrowSync, IconVariant = IconVariant.Regular, FontSize = 15, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Back up this iPhone", VerticalAlignment = VerticalAlignment.Center },
            },
        };
        readyBody.Children.Add(backUpButton);
        readyCard.Child = readyBody;
        root.Children.Add(readyCard);

        // Backup encryption
        var encryptionPanel = new Panel();
        encryptionPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowsEncryptionCard"));
        var encryptionCard = new BackupEncryptionCard();
        // BackupEncryptionCard and everything inside it see EncryptionCard as their DataContext
        // from here on.
        encryptionCard.Bind(DataContextProperty, new Binding("EncryptionCard"));
        encryptionPanel.Children.Add(encryptionCard);
        root.Children.Add(encryptionPanel);

        // Restore
        var restorePanel = new Panel();
        // The whole restore section hides while the window has no RestoreFlow. The False fallback
        // also hides it while no Window ancestor is found.
        var restoreFlowPresent = FromShell("RestoreFlow");
        restoreFlowPresent.Converter = ObjectConverters.IsNotNull;
        restoreFlowPresent.FallbackValue = "False";
        restorePanel.Bind(Visual.IsVisibleProperty, restoreFlowPresent);

        var restoreCard = new Border { Name = "RestoreCard" };
        restoreCard.Classes.Add("card");
        nameScope.Register("RestoreCard", restoreCard);
        // The restore section has two gates: the window's RestoreFlow must exist, and the device's
        // ShowsRestoreCard must be true.
        restoreCard.Bind(Visual.IsVisibleProperty, new Binding("ShowsRestoreCard"));
        var restoreBody = new StackPanel { Spacing = 10 };

        var restoreHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        var restoreTile = new Border { Child = new SymbolIcon { Symbol = Symbol.ArrowCounterclockwise } };
        restoreTile.Classes.Add("iconTile");
        restoreTile.Classes.Add("header");
        restoreTile.Classes.Add("yellow");
        restoreHeader.Children.Add(restoreTile);
        var restoreTitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "Restore a backup to this iPhone",
        };
        Grid.SetColumn(restoreTitle, 1);
        restoreTitle.Classes.Add("h2");
        restoreHeader.Children.Add(restoreTitle);
        restoreBody.Children.Add(restoreHeader);

        var restoreReady = new Panel();
        restoreReady.Bind(Visual.IsVisibleProperty, new Binding("IsReady"));

        var restoreAllowed = new StackPanel { Spacing = 10 };
        // IsAvailable and IsOff are read separately, and both fall back to False. Without a
        // RestoreFlow, neither the restore button block nor the settings hint is shown.
        var writingAllowed = FromShell("RestoreFlow.IsAvailable");
        writingAllowed.FallbackValue = "False";
        restoreAllowed.Bind(Visual.IsVisibleProperty, writingAllowed);
        var restoreIntro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Put any backup on this PC back onto it — everything, or only the categories you choose. Valdetec makes a safety backup of this iPhone first, so there is always a way back.",
        };
        restoreIntro.Classes.Add("muted");
        restoreAllowed.Children.Add(restoreIntro);
        var restoreButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        var restoreCommand = FromShell("RestoreFlow.RestoreToDeviceCommand");
        restoreCommand.FallbackValue = null;
        restoreButton.Bind(Button.CommandProperty, restoreCommand);
        // An empty Binding yields the element's DataContext itself, so the window-level command
        // receives the object this page is showing as its parameter.
        restoreButton.Bind(Button.CommandParameterProperty, new Binding());
        restoreButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new SymbolIcon { Symbol = Symbol.ArrowCounterclockwise, IconVariant = IconVariant.Regular, FontSize = 15, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Restore a backup to this iPhone…", VerticalAlignment = VerticalAlignment.Center },
            },
        };
        restoreAllowed.Children.Add(restoreButton);
        restoreReady.Children.Add(restoreAllowed);

        var restoreSwitchHint = new StackPanel { Name = "RestoreSwitchHint", Spacing = 10 };
        nameScope.Register("RestoreSwitchHint", restoreSwitchHint);
        // Shows the hint and a settings shortcut while the window's RestoreFlow reports IsOff.
        var writingBlocked = FromShell("RestoreFlow.IsOff");
        writingBlocked.FallbackValue = "False";
        restoreSwitchHint.Bind(Visual.IsVisibleProperty, writingBlocked);
        var restoreHintText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Off for now. A restore writes to your iPhone, so it waits until you turn on “Allow features that change your iPhone” in Settings.",
        };
        restoreHintText.Classes.Add("muted");
        restoreSwitchHint.Children.Add(restoreHintText);
        restoreSwitchHint.Children.Add(CreateOpenSettingsButton());
        restoreReady.Children.Add(restoreSwitchHint);
        restoreBody.Children.Add(restoreReady);

        var restoring = new StackPanel { Spacing = 10 };
        // Visible while IsRestoring is true; the summary below reads the same Operation as the
        // backup card and falls back to empty text without one.
        restoring.Bind(Visual.IsVisibleProperty, new Binding("IsRestoring"));
        var restoringText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "A backup is being restored to this iPhone. Once the iPhone has accepted the restore it cannot be stopped; it restarts by itself, and Valdetec waits for it to come back.",
        };
        restoringText.Classes.Add("muted");
        restoring.Children.Add(restoringText);
        var restoreSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        restoreSummary.Classes.Add("muted");
        restoreSummary.Bind(TextBlock.TextProperty, new Binding("Operation.Summary") { FallbackValue = "" });
        restoring.Children.Add(restoreSummary);
        var stopRestoreButton = new Button { HorizontalAlignment = HorizontalAlignment.Left, Content = "Stop restore" };
        stopRestoreButton.Bind(Button.CommandProperty, new Binding("Operation.CancelCommand") { FallbackValue = null });
        // As with the backup stop button, the button stays hidden unless an Operation exists and
        // reports CanStop.
        stopRestoreButton.Bind(Visual.IsVisibleProperty, new Binding("Operation.CanStop") { FallbackValue = "False" });
        ToolTip.SetTip(stopRestoreButton, "Stops before anything is sent to the iPhone. The safety backup made so far is kept.");
        restoring.Children.Add(stopRestoreButton);
        restoreBody.Children.Add(restoring);

        restoreCard.Child = restoreBody;
        restorePanel.Children.Add(restoreCard);
        root.Children.Add(restorePanel);

        // Automatic backup
        var autoBackupCard = new Border();
        autoBackupCard.Classes.Add("card");
        autoBackupCard.Bind(Visual.IsVisibleProperty, new Binding("ShowsBackupPreferences"));
        var autoBackupBody = new StackPanel { Spacing = 10 };
        // Three columns: the tile at its natural width, the title taking the remaining width, and
        // the switch at the right edge.
        var autoBackupHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        var autoBackupTile = new Border { Child = new SymbolIcon { Symbol = Symbol.ArrowSyncCircle } };
        autoBackupTile.Classes.Add("iconTile");
        autoBackupTile.Classes.Add("header");
        autoBackupTile.Classes.Add("orange");
        autoBackupHeader.Children.Add(autoBackupTile);
        var autoBackupTitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "Back up automatically when connected",
        };
        Grid.SetColumn(autoBackupTitle, 1);
        autoBackupTitle.Classes.Add("h2");
        autoBackupHeader.Children.Add(autoBackupTitle);
        var autoBackupSwitch = new ToggleSwitch
        {
            VerticalAlignment = VerticalAlignment.Center,
            OnContent = "On",
            OffContent = "Off",
        };
        Grid.SetColumn(autoBackupSwitch, 2);
        // TwoWay binding writes the new state back to AutoBackupEnabled when the user flips the
        // switch, as well as showing the current value.
        autoBackupSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("AutoBackupEnabled") { Mode = BindingMode.TwoWay });
        // The switch's own content is only On or Off, so the automation name gives screen readers
        // the same label as the visible title.
        AutomationProperties.SetName(autoBackupSwitch, "Back up automatically when connected");
        autoBackupHeader.Children.Add(autoBackupSwitch);
        autoBackupBody.Children.Add(autoBackupHeader);

        var autoBackupDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        autoBackupDescription.Classes.Add("muted");
        autoBackupDescription.Bind(TextBlock.TextProperty, new Binding("AutoBackupDetail"));
        autoBackupBody.Children.Add(autoBackupDescription);

        var autoBackupStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        autoBackupStatus.Classes.Add("caption");
        autoBackupStatus.Bind(TextBlock.TextProperty, new Binding("LastBackupText"));
        // A null LastBackupText collapses the caption entirely, so no blank line remains.
        autoBackupStatus.Bind(Visual.IsVisibleProperty, new Binding("LastBackupText") { Converter = ObjectConverters.IsNotNull });
        autoBackupBody.Children.Add(autoBackupStatus);

        var autoBackupBanner = new Border();
        autoBackupBanner.Classes.Add("banner");
        autoBackupBanner.Classes.Add("warning");
        // The warning banner shows whenever AutoBackupNote is non-null.
        autoBackupBanner.Bind(Visual.IsVisibleProperty, new Binding("AutoBackupNote") { Converter = ObjectConverters.IsNotNull });
        var autoBackupBannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        // The icon keeps its natural width in the Auto column and aligns to the top, so it stays
        // beside the first line when the note wraps.
        autoBackupBannerGrid.Children.Add(new SymbolIcon { Symbol = Symbol.Warning, IconVariant = IconVariant.Regular, FontSize = 16, VerticalAlignment = VerticalAlignment.Top });
        var autoBackupWarningText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(autoBackupWarningText, 1);
        autoBackupWarningText.Bind(TextBlock.TextProperty, new Binding("AutoBackupNote"));
        autoBackupBannerGrid.Children.Add(autoBackupWarningText);
        autoBackupBanner.Child = autoBackupBannerGrid;
        autoBackupBody.Children.Add(autoBackupBanner);
        autoBackupCard.Child = autoBackupBody;
        root.Children.Add(autoBackupCard);

        // Facts the phone reports about itself
        var aboutCard = new Border();
        aboutCard.Classes.Add("card");
        // The card appears only while HasFacts is true, so an empty fact list leaves no empty card
        // on the page.
        aboutCard.Bind(Visual.IsVisibleProperty, new Binding("HasFacts"));
        var aboutBody = new StackPanel { Spacing = 14 };
        var aboutTile = new Border
        {
            Child = new SymbolIcon { Symbol = Symbol.Info, IconVariant = IconVariant.Regular, FontSize = 17 },
        };
        aboutTile.Classes.Add("iconTile");
        aboutTile.Classes.Add("header");
        aboutTile.Classes.Add("slate");
        var aboutTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "About this iPhone" };
        aboutTitle.Classes.Add("h2");
        aboutBody.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { aboutTile, aboutTitle },
        });
        // Rows come from Facts; DetailsPanelTemplate supplies the panel that lays them out, and
        // DetailRowTemplate renders each entry.
        var facts = new ItemsControl
        {
            ItemsPanel = DetailsPanelTemplate,
            ItemTemplate = DetailRowTemplate,
        };
        facts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Facts"));
        aboutBody.Children.Add(facts);
        aboutCard.Child = aboutBody;
        root.Children.Add(aboutCard);

        var factsHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Once this iPhone trusts this PC, everything it reports about itself — serial number, storage, battery and more — appears here.",
        };
        factsHint.Classes.Add("label");
        // This hint sits directly in root, outside any card, and shows under the same NeedsTrust
        // flag as the trust card.
        factsHint.Bind(Visual.IsVisibleProperty, new Binding("NeedsTrust"));
        root.Children.Add(factsHint);

        // Attaching the scope to this view makes the three registered names resolvable from it.
        // Complete runs last, after all Register calls above.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds a new left-aligned button that runs the window's ToggleSettingsCommand. Because of
    /// the null fallback, the button has no command when no Window ancestor or no such property is
    /// found. The method needs no instance state, since the binding resolves from wherever the
    /// button ends up in the tree.
    /// </summary>
    private static Button CreateOpenSettingsButton()
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        var command = FromShell("ToggleSettingsCommand");
        command.FallbackValue = null;
        button.Bind(Button.CommandProperty, command);
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new SymbolIcon { Symbol = Symbol.Settings, IconVariant = IconVariant.Regular, FontSize = 15, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Turn on in Settings…", VerticalAlignment = VerticalAlignment.Center },
            },
        };
        return button;
    }

    /// <summary>
    /// Returns a new Binding that walks up the tree to the nearest Window and reads
    /// DataContext.&lt;path&gt; there: FromShell("RestoreFlow.IsOff") reads RestoreFlow.IsOff on
    /// the window's DataContext. Each call creates a separate Binding, so callers may set Converter
    /// or FallbackValue on the result. Until the view is inside a Window, the path cannot resolve
    /// and any fallback applies.
    /// </summary>
    private static Binding FromShell(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
    };
}
