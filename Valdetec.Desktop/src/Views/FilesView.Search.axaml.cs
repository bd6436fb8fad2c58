/*
 * Code-behind for the file search view. The constructor creates a FilesViewModel, fills the
 * parameter combo, hides the value panel and subscribes to search-bar, popup and key events. Row
 * gestures are forwarded to the view model: a double tap opens the file and a context request
 * selects the row. On the value box, Enter toggles a popup of extension candidates, and picking
 * one writes it into SearchText. FileRowCellTemplates builds the numeric and path cells, each
 * bound to a row property by name.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels.Files;

namespace Valdetec.Desktop.Views;

public sealed partial class FilesView : UserControl
{
    public FilesView()
    {
        InitializeComponent();
        DataContext = new FilesViewModel();
        ParameterCombo.ItemsSource = new[] { "Parameter", "Name", "Groesse" };
        ParameterCombo.SelectedIndex = 0;
        ValuePanel.IsVisible = false;
        // Wired here rather than in markup, so the handler only runs on Enter from this text box.
        ValueTextBox.KeyDown += OnSelectorKeyDown;
        SelectionPopup.IsOpenChanged += OnSelectionPopupOpenChanged;
        GlobalSearchBar.ExecuteSearchRequested += OnSearchRequested;
    }

    /// <summary>
    /// Explicit cast: if DataContext is replaced by another type this throws, unlike the
    /// pattern-matched handlers below.
    /// </summary>
    private FilesViewModel ViewModel => (FilesViewModel)DataContext!;

    private void OnSearchRequested(object? sender, EventArgs e)
    {
        if (DataContext is FilesViewModel vm)
        {
            // Copies the text only when the search is executed, not while the user types.
            vm.SearchText = GlobalSearchBar.CurrentSearchText;
        }
    }

    private void OnContentsDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: FileSearchFileRowAdapter file })
        {
            return;
        }

        ViewModel.OpenFileCommand.Execute(file.Path);
    }

    private void OnFileRowContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not FilesViewModel vm ||
            sender is not Control { DataContext: FileSearchFileRowAdapter file })
        {
            return;
        }

        vm.SelectedFile = file;
        // Marks the request handled so ancestor controls do not process it again.
        e.Handled = true;
    }

    private void OnSelectorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is not FilesViewModel vm)
        {
            return;
        }

        // The popup is toggled only for the "Ext" field with at least one candidate; otherwise
        // Enter is left unhandled.
        if (!string.Equals(vm.ValueFieldName, "Ext", StringComparison.OrdinalIgnoreCase)
            || vm.ValueCandidates.Count == 0)
        {
            return;
        }

        SelectionPopup.IsOpen = !SelectionPopup.IsOpen;
        e.Handled = true;
    }

    private void OnCandidatesListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBox { DataContext: FilesViewModel vm } listBox)
        {
            return;
        }

        // Only string candidates beginning with '.' are accepted.
        if (listBox.SelectedItem is not string candidate || !candidate.StartsWith('.'))
        {
            return;
        }

        var current = vm.SearchText.Trim();
        // Case-insensitive match against the trimmed text returns early, leaving the popup open
        // and avoiding a redundant SearchText change.
        if (string.Equals(current, candidate, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        vm.SearchText = candidate;
        SelectionPopup.IsOpen = false;
    }

    private void OnSelectionPopupOpenChanged(object? sender, EventArgs e)
    {
        if (SelectionPopup.IsOpen)
        {
            return;
        }

        // Focus returns to the value box only when the popup has just closed and focus is not
        // already inside the box, so the user can keep typing.
        if (ValueTextBox.IsKeyboardFocusWithin)
        {
            return;
        }

        ValueTextBox.Focus();
    }

    private static class FileRowCellTemplates
    {
        public static TextBlock BuildSizeCell()
        {
            var textBlock = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The "numeric" class lets styles target the size and modified columns.
            textBlock.Classes.Add("numeric");
            textBlock.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            return textBlock;
        }

        public static TextBlock BuildModifiedCell()
        {
            var textBlock = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            textBlock.Classes.Add("numeric");
            textBlock.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));
            return textBlock;
        }

        public static TextBlock BuildPathCell()
        {
            var textBlock = new TextBlock
            {
                TextTrimming = TextTrimming.LeadingCharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding("Path"));
            // Bound through a resource observable, so the brush follows later changes to
            // "TextSecondary".
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextSecondary"));
            textBlock.Bind(ToolTip.TipProperty, new Binding("Path"));
            return textBlock;
        }
    }
}
