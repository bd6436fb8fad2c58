/*
 * Builds a three-page restore wizard entirely in code and binds its text, visibility, selection
 * and commands by name to the view model set as DataContext. InitializeComponent assembles a fixed
 * header, one scroller that holds the choose, check and confirm pages, and a footer of buttons.
 * The view model's page flags decide which page shows, so nothing is swapped out. List rows and
 * list panels come from small static factories near the end of the class, which are called afresh
 * for each item or list. User input reaches the view model only through two-way bindings and bound
 * commands. The one piece of view logic, OnPageChanged, queues a scroll back to the top whenever
 * Page changes on a RestoreWizardViewModel.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Valdetec.Core.Library;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Common;
using SymbolIcon = FluentIcons.Avalonia.SymbolIcon;

namespace Valdetec.Desktop.Views;

public sealed partial class RestoreWizardView : UserControl
{
    /// <summary>
    /// Assigned in InitializeComponent, which the constructor runs first, so ScrollToTop can use it
    /// without a null check. The null! only silences the compiler until that assignment.
    /// </summary>
    private ScrollViewer PageScroller = null!;

    /// <summary>
    /// The only constructor. It takes no view model; every binding below resolves against whatever
    /// DataContext is set later.
    /// </summary>
    public RestoreWizardView()
    {
        // The entire visual tree exists as soon as construction ends, before any DataContext
        // arrives. Bindings stay unresolved until then, and the FallbackValue settings decide what
        // those bound fields show in the meantime.
        InitializeComponent();
    }

    /// <summary>
    /// The whole tree is built in code. All three pages are created once and stacked in the one
    /// scroller, and their IsVisible bindings to IsChoosePage, IsCheckPage and IsConfirmPage decide
    /// which one shows, so a page change never rebuilds controls. Header and footer sit outside the
    /// scroller, so the step title and the buttons stay in view however long a page grows. The
    /// 12-pixel right padding keeps page content clear of the vertical scroll bar. PageScroller is
    /// registered in a name scope of its own so it can be found by name, and Complete closes that
    /// scope to further names.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 560;

        PageScroller = new ScrollViewer
        {
            Name = "PageScroller",
            MaxHeight = 540,
            Padding = new Thickness(0, 0, 12, 0),
            Content = new StackPanel
            {
                Spacing = 16,
                Children = { ChoosePage(), CheckPage(), ConfirmPage() }
            }
        };

        Content = new StackPanel
        {
            Spacing = 18,
            Children = { Header(), PageScroller, Footer() }
        };

        var names = new NameScope();
        names.Register("PageScroller", PageScroller);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// The step caption always shows. Exactly one of the two titles is visible, because one binds
    /// to IsConfirmPage and the other to its negation. The lead text appears only on the choosing
    /// page.
    /// </summary>
    private Control Header()
    {
        // The Auto column sizes to the icon tile, and the star column gives the text stack all the
        // remaining width. That is why the wrapping titles and lead text break within the dialog's
        // 560-pixel width.
        return new Grid
        {
            Classes = { "dialogHeader" },
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            Children =
            {
                new Border
                {
                    // The tile and its reset icon are fixed and carry no binding, so they look the
                    // same on every page.
                    Classes = { "dialogTile" },
                    Child = new SymbolIcon { Symbol = Symbol.ArrowReset }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            // StepText is not tied to any page flag, so the view model alone
                            // decides what it says on each step.
                            Classes = { "caption" },
                            [!TextBlock.TextProperty] = new Binding("StepText")
                        },
                        new TextBlock
                        {
                            Classes = { "h2" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("Title"),
                            [!IsVisibleProperty] = new Binding("!IsConfirmPage")
                        },
                        new TextBlock
                        {
                            Classes = { "h2" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("ConfirmHeadline"),
                            [!IsVisibleProperty] = new Binding("IsConfirmPage")
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = RestoreWizardViewModel.Lead,
                            [!IsVisibleProperty] = new Binding("IsChoosePage")
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The first page, visible only while IsChoosePage: backup, then phone, then scope.
    /// </summary>
    private Control ChoosePage()
    {
        // The pickers stack in this order with 16-pixel gaps, the same spacing as the outer page
        // stack. Because the page itself is hidden rather than removed, the choices it holds stay
        // bound while the user is on the later pages.
        return new StackPanel
        {
            Spacing = 16,
            [!IsVisibleProperty] = new Binding("IsChoosePage"),
            Children = { SourcePicker(), TargetPicker(), ScopePicker() }
        };
    }

    /// <summary>
    /// Either a fixed card (SourceIsFixed) or a selectable list (ShowSourceList) presents the
    /// backup, along with an empty-state message (HasNoSources) and a problem line. Each part has
    /// its own flag, so the view model alone keeps the combinations that make sense. The view does
    /// not make them exclusive.
    /// </summary>
    private Control SourcePicker()
    {
        // The list's selection is bound two-way to SelectedSource, and the fixed card uses that
        // same property as its DataContext. A row picked in the list therefore feeds the card
        // whenever both are visible. The problem line shows for any non-null SourceProblem, which
        // includes an empty string.
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                FieldLabel("From this backup"),
                new Border
                {
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
                    [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RadiusSm"),
                    Padding = new Thickness(12, 10, 12, 10),
                    [!IsVisibleProperty] = new Binding("SourceIsFixed"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 10,
                        [!DataContextProperty] = new Binding("SelectedSource"),
                        Children =
                        {
                            new SymbolIcon
                            {
                                // The card's data context is SelectedSource. While that is null,
                                // the fallback phone symbol shows.
                                [!SymbolIcon.SymbolProperty] = new Binding("LockSymbol") { FallbackValue = Symbol.Phone },
                                IconVariant = IconVariant.Regular,
                                FontSize = 16,
                                VerticalAlignment = VerticalAlignment.Top,
                                Margin = new Thickness(0, 2, 0, 0)
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 2,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // This and its sibling text lines use an empty-string
                                        // fallback. While SelectedSource is null, the card shows
                                        // blank lines instead of the binding's error text. The
                                        // location line also passes its value through
                                        // PathText.Wrapping before display.
                                        Classes = { "strong" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("DeviceName") { FallbackValue = "" }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption", "numeric" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("DetailText") { FallbackValue = "" }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("Note") { FallbackValue = "" }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "path" },
                                        [!TextBlock.TextProperty] = new Binding("LocationText")
                                        {
                                            FallbackValue = "",
                                            Converter = PathText.Wrapping
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                    [!IsVisibleProperty] = new Binding("HasNoSources"),
                    Text = "There are no backups on this PC to restore from yet. Back up an iPhone, or add the folder that holds a backup in Settings."
                },
                new ListBox
                {
                    Classes = { "plain" },
                    MaxHeight = 210,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Sources"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSource") { Mode = BindingMode.TwoWay },
                    [!IsVisibleProperty] = new Binding("ShowSourceList"),
                    [AutomationProperties.NameProperty] = "Backups on this PC",
                    ItemTemplate = new FuncDataTemplate<RestoreSourceOption>((_, _) => SourceRow())
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("DangerOnSoft"),
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("SourceProblem"),
                    [!IsVisibleProperty] = new Binding("SourceProblem") { Converter = ObjectConverters.IsNotNull }
                }
            }
        };
    }

    /// <summary>
    /// This mirrors SourcePicker for the target iPhone. TargetIsFixed shows a card bound to
    /// SelectedTarget, and ShowTargetList shows a list whose selection writes SelectedTarget back
    /// two-way. HasNoTargets shows a warning banner with fixed guidance text.
    /// </summary>
    private Control TargetPicker()
    {
        // The list here is capped at 150 pixels, against 210 for backups. Past those heights each
        // list scrolls inside the page scroller.
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                FieldLabel("To this iPhone"),
                new Border
                {
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
                    [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RadiusSm"),
                    Padding = new Thickness(12, 10, 12, 10),
                    [!IsVisibleProperty] = new Binding("TargetIsFixed"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 10,
                        [!DataContextProperty] = new Binding("SelectedTarget"),
                        Children =
                        {
                            new SymbolIcon
                            {
                                // This icon is always the phone symbol, while the source card
                                // binds its icon to LockSymbol. A null SelectedTarget therefore
                                // changes only the text lines, which fall back to empty strings.
                                Symbol = Symbol.Phone,
                                IconVariant = IconVariant.Regular,
                                FontSize = 16,
                                VerticalAlignment = VerticalAlignment.Top,
                                Margin = new Thickness(0, 2, 0, 0)
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 2,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Targets expose Name where sources expose DeviceName. The
                                        // row template TargetRow binds the same two paths, so card
                                        // and list rows agree.
                                        Classes = { "strong" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("Name") { FallbackValue = "" }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("DetailText") { FallbackValue = "" }
                                    }
                                }
                            }
                        }
                    }
                },
                new ListBox
                {
                    Classes = { "plain" },
                    MaxHeight = 150,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Targets"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTarget") { Mode = BindingMode.TwoWay },
                    [!IsVisibleProperty] = new Binding("ShowTargetList"),
                    [AutomationProperties.NameProperty] = "Connected iPhones",
                    ItemTemplate = new FuncDataTemplate<RestoreTargetOption>((_, _) => TargetRow())
                },
                new Border
                {
                    Classes = { "banner", "warning" },
                    [!IsVisibleProperty] = new Binding("HasNoTargets"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new SymbolIcon
                            {
                                // The banner's visibility depends only on HasNoTargets. Whether
                                // the list or the fixed card also shows is left to their own
                                // flags.
                                Symbol = Symbol.Warning,
                                IconVariant = IconVariant.Regular,
                                FontSize = 16,
                                VerticalAlignment = VerticalAlignment.Top
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                TextWrapping = TextWrapping.Wrap,
                                Text = "No iPhone is connected and ready. Connect the iPhone you want to restore with a cable, unlock it and trust this PC, then start again."
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Offers whole or partial restore as two radio buttons. The category checklist below them
    /// shows only while IsSelectedCategories is true.
    /// </summary>
    private Control ScopePicker()
    {
        // Both radios share the group name, so checking one unchecks the other. Each IsChecked is
        // bound two-way, so that unchecking writes false back to the other property, and the view
        // model sees both flags change.
        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                FieldLabel("What to restore"),
                new RadioButton
                {
                    GroupName = "RestoreMode",
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsEverything") { Mode = BindingMode.TwoWay },
                    Content = new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "strong" }, Text = "Everything" },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 500,
                                Text = RestoreWizardViewModel.EverythingText
                            }
                        }
                    }
                },
                new RadioButton
                {
                    GroupName = "RestoreMode",
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsSelectedCategories") { Mode = BindingMode.TwoWay },
                    Content = new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "strong" }, Text = "Only the categories I choose" },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 500,
                                Text = RestoreWizardViewModel.SelectedText
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 6,
                    Margin = new Thickness(28, 2, 0, 0),
                    [!IsVisibleProperty] = new Binding("IsSelectedCategories"),
                    Children =
                    {
                        new ItemsControl
                        {
                            // Offered categories flow across the width in a WrapPanel. Each one is
                            // a checkbox whose IsChecked binds to the item's IsSelected, which is
                            // two-way by default for ToggleButton.IsChecked in Avalonia. The
                            // second list is read once from the static NotOffered collection. It
                            // has no binding, so it never refreshes while the view lives.
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Categories"),
                            ItemsPanel = new FuncTemplate<Panel?>(CategoryPanel),
                            ItemTemplate = new FuncDataTemplate<RestoreCategoryOption>((_, _) => CategoryRow())
                        },
                        new ItemsControl
                        {
                            ItemsSource = RestoreWizardViewModel.NotOffered,
                            ItemsPanel = new FuncTemplate<Panel?>(NotOfferedPanel),
                            ItemTemplate = new FuncDataTemplate<UnofferedRestoreCategory>((_, _) => NotOfferedRow())
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The review page, visible while IsCheckPage. While IsChecking, an indeterminate progress bar
    /// runs above the results: CheckError, the blockers, the password fields, the warnings and the
    /// passed checks. The password boxes only mask what is shown; the typed text still flows
    /// two-way into SourcePassword and TargetPassword. Passed has no visibility binding, and an
    /// empty list simply renders nothing.
    /// </summary>
    private Control CheckPage()
    {
        // The sections stack in a fixed order: progress, check error, blockers, backup password,
        // remembered-password note, iPhone password, warnings, passed checks. Each one hides
        // itself through its own flag, so several can show at once.
        return new StackPanel
        {
            Spacing = 14,
            [!IsVisibleProperty] = new Binding("IsCheckPage"),
            Children =
            {
                new StackPanel
                {
                    // The progress bar is indeterminate. The view has no measure of how far the
                    // check has gone, only the IsChecking flag.
                    Spacing = 6,
                    [!IsVisibleProperty] = new Binding("IsChecking"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The wording is a static value on the view model, read once when the
                            // page is built.
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = RestoreWizardViewModel.CheckingText
                        },
                        new ProgressBar { Height = 4, IsIndeterminate = true }
                    }
                },
                new Border
                {
                    Classes = { "banner", "danger" },
                    [!IsVisibleProperty] = new Binding("CheckProblem") { Converter = ObjectConverters.IsNotNull },
                    Child = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("CheckProblem")
                    }
                },
                new Border
                {
                    Classes = { "banner", "danger" },
                    [!IsVisibleProperty] = new Binding("HasBlockers"),
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                // The heading is fixed text. The banner as a whole shows only
                                // while HasBlockers is true, and the rows under it come from
                                // Blockers through BlockerRow.
                                Classes = { "strong" },
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Fix these first — nothing has been changed"
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Blockers"),
                                ItemsPanel = new FuncTemplate<Panel?>(BlockerPanel),
                                ItemTemplate = new FuncDataTemplate<RestoreCheckRow>((_, _) => BlockerRow())
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 6,
                    [!IsVisibleProperty] = new Binding("NeedsSourcePassword"),
                    Children =
                    {
                        FieldLabel("This backup's password"),
                        new TextBox
                        {
                            PasswordChar = '•',
                            [!TextBox.TextProperty] = new Binding("SourcePassword") { Mode = BindingMode.TwoWay },
                            [AutomationProperties.NameProperty] = "This backup's password"
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = "The password set for encrypted backups when this backup was made — not the iPhone's passcode or your Apple Account password. It is passed to the iPhone for this restore and not stored."
                        }
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 8,
                    [!IsVisibleProperty] = new Binding("UsingRememberedPassword"),
                    Children =
                    {
                        new SymbolIcon
                        {
                            // Tells the user a remembered password is being used for this backup.
                            // Its visibility comes from UsingRememberedPassword alone.
                            Symbol = Symbol.Key,
                            IconVariant = IconVariant.Regular,
                            FontSize = 14,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 1, 0, 0),
                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextSecondary")
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Using the password remembered on this PC for this backup."
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 6,
                    [!IsVisibleProperty] = new Binding("NeedsTargetPassword"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The label text comes from the view model and doubles as the password
                            // box's automation name, so screen readers announce the same words.
                            // The box hides while TargetPasswordSameAsSource is true. The checkbox
                            // itself shows only when CanReuseSourcePassword is true.
                            Classes = { "label" },
                            [!TextBlock.TextProperty] = new Binding("TargetPasswordLabel")
                        },
                        new CheckBox
                        {
                            Content = "Same as this backup's password",
                            [!ToggleButton.IsCheckedProperty] = new Binding("TargetPasswordSameAsSource") { Mode = BindingMode.TwoWay },
                            [!IsVisibleProperty] = new Binding("CanReuseSourcePassword")
                        },
                        new TextBox
                        {
                            PasswordChar = '•',
                            [!TextBox.TextProperty] = new Binding("TargetPassword") { Mode = BindingMode.TwoWay },
                            [!IsVisibleProperty] = new Binding("!TargetPasswordSameAsSource"),
                            [!AutomationProperties.NameProperty] = new Binding("TargetPasswordLabel")
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("TargetPasswordReason")
                        }
                    }
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Notes"),
                    [!IsVisibleProperty] = new Binding("HasNotes"),
                    ItemsPanel = new FuncTemplate<Panel?>(WarningPanel),
                    ItemTemplate = new FuncDataTemplate<RestoreCheckRow>((_, _) => WarningRow())
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Passed"),
                    ItemsPanel = new FuncTemplate<Panel?>(PassedPanel),
                    ItemTemplate = new FuncDataTemplate<RestoreCheckRow>((_, _) => PassedRow())
                }
            }
        };
    }

    /// <summary>
    /// The final page summarises source, target and scope. It then shows the ChangeText text, the
    /// ordered steps with TotalText, and the typed confirmation box, which is bound two-way to
    /// ConfirmationText.
    /// </summary>
    private Control ConfirmPage()
    {
        // Everything shown here is read-only except the confirmation box. Enabling the restore
        // button is left to the bound RestoreCommand; the view itself disables nothing.
        return new StackPanel
        {
            Spacing = 14,
            [!IsVisibleProperty] = new Binding("IsConfirmPage"),
            Children =
            {
                new Border
                {
                    // The label column is fixed at 64 pixels, so From, To and Restoring line up
                    // while the values wrap in the star column. The first label from FieldLabel
                    // takes row 0 and column 0 by default. The To and Restoring labels repeat the
                    // label class inline and set their rows explicitly. Only the To value is set
                    // in the strong class.
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
                    [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RadiusSm"),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("64,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                        ColumnSpacing = 10,
                        RowSpacing = 6,
                        Children =
                        {
                            FieldLabel("From"),
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("FromLine")
                            },
                            new TextBlock
                            {
                                [Grid.RowProperty] = 1,
                                Classes = { "label" },
                                Text = "To"
                            },
                            new TextBlock
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 1,
                                Classes = { "strong" },
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("ToLine")
                            },
                            new TextBlock
                            {
                                [Grid.RowProperty] = 2,
                                Classes = { "label" },
                                Text = "Restoring"
                            },
                            new TextBlock
                            {
                                [Grid.RowProperty] = 2,
                                [Grid.ColumnProperty] = 1,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("WhatLine")
                            }
                        }
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        new SymbolIcon
                        {
                            // The accent-coloured info icon sits in the Auto column beside
                            // ChangeText. The text wraps in the star column, and the icon stays
                            // aligned to its first line.
                            Symbol = Symbol.Info,
                            IconVariant = IconVariant.Regular,
                            FontSize = 16,
                            VerticalAlignment = VerticalAlignment.Top,
                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBrush")
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("ChangeText")
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        FieldLabel("What happens, in order"),
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Steps"),
                            ItemsPanel = new FuncTemplate<Panel?>(StepPanel),
                            ItemTemplate = new FuncDataTemplate<RestoreStepRow>((_, _) => StepRow())
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("TotalText")
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock
                        {
                            // ConfirmPrompt serves as both the visible label and the box's
                            // automation name. Which typed text counts as confirmation is decided
                            // by the view model, not here.
                            Classes = { "label" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("ConfirmPrompt")
                        },
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConfirmationText") { Mode = BindingMode.TwoWay },
                            [!TextBox.PlaceholderTextProperty] = new Binding("TargetName"),
                            [!AutomationProperties.NameProperty] = new Binding("ConfirmPrompt")
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = RestoreWizardViewModel.ConfirmHint
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Footer buttons sit outside the scroller, and each one is shown or hidden by a page flag. On
    /// any page only that page's own set of buttons is visible.
    /// </summary>
    private Control Footer()
    {
        // Back goes in column 0. The star column in the middle takes up the spare width, which
        // pushes the action group in column 2 to the right edge.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                new Button
                {
                    // Back is hidden only on the first page. On the check and confirm pages it
                    // runs BackCommand.
                    Content = "Back",
                    [!Button.CommandProperty] = new Binding("BackCommand"),
                    [!IsVisibleProperty] = new Binding("!IsChoosePage")
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Button
                        {
                            // Check and Continue both run NextCommand, and their visibility flags
                            // make sure only one of them shows. Only Check is marked IsDefault;
                            // Continue and the restore button are not. The restore button's
                            // caption comes from RestoreButtonText instead of fixed text.
                            Content = "Check again",
                            [!Button.CommandProperty] = new Binding("RecheckCommand"),
                            [!IsVisibleProperty] = new Binding("IsCheckPage")
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            Content = "Check",
                            IsDefault = true,
                            [!Button.CommandProperty] = new Binding("NextCommand"),
                            [!IsVisibleProperty] = new Binding("IsChoosePage")
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            Content = "Continue",
                            [!Button.CommandProperty] = new Binding("NextCommand"),
                            [!IsVisibleProperty] = new Binding("IsCheckPage")
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            [!ContentControl.ContentProperty] = new Binding("RestoreButtonText"),
                            [!Button.CommandProperty] = new Binding("RestoreCommand"),
                            [!IsVisibleProperty] = new Binding("IsConfirmPage")
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Makes the small field heading used above each input group and as the first summary label on
    /// the confirm page.
    /// </summary>
    private static TextBlock FieldLabel(string text)
    {
        // A new TextBlock is returned on each call, because one control cannot be placed under two
        // parents.
        return new TextBlock { Classes = { "label" }, Text = text };
    }

    /// <summary>
    /// Handles PropertyChanged from the view model. It acts only when the DataContext is a
    /// RestoreWizardViewModel.
    /// </summary>
    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // With any other DataContext, or none, the handler returns before it touches subscriptions
        // or scrolling.
        if (DataContext is not RestoreWizardViewModel vm) return;

        // Removing the handler before adding it again leaves exactly one subscription from this
        // view. Repeated calls then never stack duplicate handlers that would queue several
        // scrolls for one change.
        vm.PropertyChanged -= OnPageChanged;
        // The subscription is made on whichever view model is the current DataContext each time
        // the handler runs.
        vm.PropertyChanged += OnPageChanged;

        // Changes to every other property end here, so typing in the password or confirmation
        // boxes never moves the scroll position.
        if (e.PropertyName != nameof(RestoreWizardViewModel.Page)) return;

        // The new page is laid out a frame later — scrolling before it is live
        // does nothing, or scrolls a page that is still hidden.
        _ = Dispatcher.UIThread.InvokeAsync(
            ScrollToTop, DispatcherPriority.Background);
    }

    // Every page opens at its own beginning. Without this the scroll position
    // belongs to the panel, so moving on left the next page already scrolled
    // down to wherever the one before it was left.
    private void ScrollToTop()
    {
        // ScrollToHome moves the scroller's offset back to its start, which puts the top of the
        // visible page into view.
        PageScroller.ScrollToHome();
    }

    /// <summary>
    /// The shared vertical layout for most list panels: items stacked with 6-pixel gaps.
    /// </summary>
    private static Panel StackedPanel() => new StackPanel { Spacing = 6 };

    /// <summary>
    /// A WrapPanel lets category checkboxes flow onto as many lines as the width needs. The gaps
    /// between them come from the 12-pixel right and 6-pixel bottom margin set in CategoryRow.
    /// </summary>
    private static Panel CategoryPanel() => new WrapPanel();

    /// <summary>
    /// Each of these panel factories returns a new panel on every call. An ItemsControl takes its
    /// panel from the template, and a single panel instance cannot serve two lists at once.
    /// </summary>
    private static Panel NotOfferedPanel() => StackedPanel();

    /// <summary>
    /// Blocker rows stack vertically with 6-pixel gaps.
    /// </summary>
    private static Panel BlockerPanel() => StackedPanel();

    /// <summary>
    /// Warning rows use the same 6-pixel vertical stack.
    /// </summary>
    private static Panel WarningPanel() => StackedPanel();

    /// <summary>
    /// Passed-check rows use the same stack as well.
    /// </summary>
    private static Panel PassedPanel() => StackedPanel();

    /// <summary>
    /// Steps get 8-pixel gaps, a little wider than the 6 used by the other lists.
    /// </summary>
    private static Panel StepPanel() => new StackPanel { Spacing = 8 };

    /// <summary>A line of text bound to the row, in the classes given.</summary>
    private static TextBlock Line(string path, params string[] classes)
    {
        // Wrapping is always on, so long bound text grows the row downward and never runs past the
        // dialog's width.
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The classes are added in the order given. An empty array simply leaves the block with no
        // classes.
        foreach (var name in classes)
            text.Classes.Add(name);
        // The binding resolves against the TextBlock's inherited DataContext. Inside an item
        // template, that is the row's item.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // The block is built and returned as a fresh control, so each row gets its own.
        return text;
    }

    /// <summary>An icon beside a title and a caption, all bound to the row.</summary>
    private static Control IconRow(string iconPath, string titlePath, string detailPath)
    {
        // The icon's symbol is bound, not fixed, so each row shows whatever symbol its item
        // supplies through the named path.
        var icon = new SymbolIcon { FontSize = 16, VerticalAlignment = VerticalAlignment.Top };
        // The symbol comes from the path named by iconPath on the row's item.
        icon.Bind(SymbolIcon.SymbolProperty, new Binding(iconPath));
        // The title and detail lines come from Line, in the strong and caption classes, with a
        // 1-pixel gap between them.
        var texts = new StackPanel { Spacing = 1, Children = { Line(titlePath, "strong"), Line(detailPath, "caption") } };
        // The text stack goes in the star column, so it wraps beside the Auto-sized icon.
        Grid.SetColumn(texts, 1);
        // The icon is top-aligned in the Auto column, so it stays beside the first line when the
        // title or detail wraps.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Children = { icon, texts } };
    }

    /// <summary>
    /// The list row for a backup binds DeviceName and DetailText, the same two paths the fixed
    /// source card shows first.
    /// </summary>
    private static Control SourceRow() =>
        new StackPanel { Spacing = 1, Children = { Line("DeviceName", "strong"), Line("DetailText", "caption") } };

    /// <summary>
    /// The list row for an iPhone binds Name and DetailText, matching the fixed target card.
    /// </summary>
    private static Control TargetRow() =>
        new StackPanel { Spacing = 1, Children = { Line("Name", "strong"), Line("DetailText", "caption") } };

    /// <summary>
    /// The template for one offered category: a checkbox whose label, tick and tooltip all come
    /// from the item.
    /// </summary>
    private static Control CategoryRow()
    {
        // The right and bottom margins act as the gaps between checkboxes inside the WrapPanel
        // from CategoryPanel.
        var box = new CheckBox { Margin = new Thickness(0, 0, 12, 6) };
        // A tick writes back to the item's IsSelected, because ToggleButton.IsChecked binds
        // two-way by default.
        box.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // The Description shows only as a hover tooltip and is not part of the visible label.
        box.Bind(ToolTip.TipProperty, new Binding("Description"));
        // The Title becomes the checkbox content, so clicking the text also toggles the box.
        box.Bind(ContentControl.ContentProperty, new Binding("Title"));
        // The checkbox itself is the whole row, with no wrapping panel around it.
        return box;
    }

    /// <summary>
    /// A category that is not offered is shown as plain text with its Reason underneath. It has no
    /// checkbox, so it cannot be chosen.
    /// </summary>
    private static Control NotOfferedRow() =>
        new StackPanel { Spacing = 1, Children = { Line("Title", "strong"), Line("Reason", "caption") } };

    /// <summary>
    /// Blocker, warning and passed rows are built the same way, each binding Icon, Title and Detail
    /// on its row item. Which list they sit in, and its banner or panel, is what sets them apart.
    /// </summary>
    private static Control BlockerRow() => IconRow("Icon", "Title", "Detail");

    /// <summary>
    /// The warning row has the same icon, title and detail layout as the blocker row.
    /// </summary>
    private static Control WarningRow() => IconRow("Icon", "Title", "Detail");

    /// <summary>
    /// The passed row uses the same layout again. Its list has no visibility binding, so an empty
    /// list takes no space.
    /// </summary>
    private static Control PassedRow() => IconRow("Icon", "Title", "Detail");

    /// <summary>
    /// The template for each entry in Steps on the confirmation page. The row itself is built by
    /// BuildStepRow.
    /// </summary>
    private static Control StepRow() => BuildStepRow();
}
