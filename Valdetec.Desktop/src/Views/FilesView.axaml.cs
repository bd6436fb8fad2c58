/*
 * Code-behind for a file table that routes double-taps, Enter, Backspace, Escape and context
 * requests to the bound FilesViewModel, and keeps the table's columns in step with that model. On
 * each DataContext change it drops its subscription to the previous model, subscribes to the new
 * one, swaps column headers for the model's sort header objects, and shows or hides the Path
 * column. After that, ShowingSearchResults notifications add or remove the Path column. Row
 * handlers resolve the FileRowViewModel by walking up from the event source to its TableViewRow.
 * The copy handlers put the selected entry's path or file id on the clipboard.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views
{
    public sealed partial class FilesView : UserControl
    {
        private FilesViewModel? _observed;
        private TableViewColumn? _pathColumn;

        public FilesView()
        {
            InitializeComponent();
            // Bubbling lets the double-tap start at the cell or row under the pointer before
            // reaching this control.
            AddHandler(InputElement.DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Bubble);
            // Tunnel routing runs these handlers before child controls such as the search box or
            // the table see the event.
            AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            AddHandler(InputElement.ContextRequestedEvent, OnContextRequested, RoutingStrategies.Tunnel);
            FileTable?.AddHandler(InputElement.KeyDownEvent, OnTableKeyDown, RoutingStrategies.Tunnel);
            // The cell, header and details templates are built in code (FilesView.3, .5 and .7).
            if (FileTable is TableView table)
            {
                // Only columns that already declare a header template get the sort header
                // template.
                foreach (var column in table.Columns.Where(column => column.HeaderTemplate is not null))
                {
                    column.HeaderTemplate = SortHeaderTemplate;
                }
                // Requires the table to have at least two columns, or the indexer throws.
                table.Columns[0].CellTemplate = EntryRowTemplate;
                table.Columns[1].CellTemplate = EncryptedBadgeTemplate;
            }
            // Each FileDetailsViewModel shown in the details host gets a freshly built control
            // tree.
            DetailsHost.ContentTemplate = new FuncDataTemplate<FileDetailsViewModel>((_, _) => BuildFileDetails());
        }

        public void FocusSearch()
        {
            SearchBox?.Focus();
        }

        private FilesViewModel? Model => DataContext as FilesViewModel;

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Unsubscribing stops a previous model from keeping this view alive through its event
            // and from driving the Path column.
            if (_observed is not null)
            {
                _observed.PropertyChanged -= OnModelPropertyChanged;
                _observed = null;
            }
            // A context that isn't a FilesViewModel leaves the view unsubscribed and its columns
            // unchanged.
            if (Model is not FilesViewModel model || FileTable is not TableView table)
            {
                return;
            }
            _observed = model;
            model.PropertyChanged += OnModelPropertyChanged;

            // The Path column is only shown for search results.
            _pathColumn ??= table.Columns.FirstOrDefault(
                column => column.Header is string header && header == "Path");
            if (_pathColumn is not null)
            {
                _pathColumn.Header = model.PathHeader;
            }
            // Applies the current ShowingSearchResults state immediately, because no change
            // notification may follow.
            UpdatePathColumn();

            // Matching both the initial strings and already-bound SortHeaderViewModel objects lets
            // a later DataContext change rebind the headers to the new model via HeaderFor(Key).
            // Columns with other headers keep theirs.
            foreach (var column in table.Columns)
            {
                SortHeaderViewModel? header = column.Header switch
                {
                    "Name" => model.NameHeader,
                    "Size" => model.SizeHeader,
                    "Modified" => model.ModifiedHeader,
                    SortHeaderViewModel sortHeader => model.HeaderFor(sortHeader.Key),
                    _ => null,
                };
                if (header is not null)
                {
                    column.Header = header;
                }
            }
        }

        private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FilesViewModel.ShowingSearchResults))
            {
                UpdatePathColumn();
            }
        }

        private void UpdatePathColumn()
        {
            if (_pathColumn is not null && FileTable is TableView table)
            {
                // A null model counts as not showing search results.
                var wanted = Model?.ShowingSearchResults == true;
                var shown = table.Columns.Contains(_pathColumn);
                // Checking membership first means repeated notifications never add the column
                // twice. A re-added column goes to the end of Columns.
                if (wanted && !shown)
                {
                    table.Columns.Add(_pathColumn);
                }
                else if (!wanted && shown)
                {
                    table.Columns.Remove(_pathColumn);
                }
            }
        }

        /// <summary>
        /// The view model behind an event's source, whether the pointer is over the row or over
        /// one of its cells.
        /// </summary>
        private static FileRowViewModel? RowFrom(object? source)
        {
            // The source may be the row itself or any visual inside one of its cells.
            var row = source as TableViewRow ?? (source as Visual)?.FindAncestorOfType<TableViewRow>();
            return row?.DataContext as FileRowViewModel;
        }

        private void OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (Model is { } model && RowFrom(e.Source) is { } row)
            {
                // OpenAsync is started without awaiting, so the handler returns at once.
                model.OpenAsync(row.Entry);
                e.Handled = true;
            }
        }

        private void OnTableKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && Model is { } model)
            {
                // Enter on a cell opens that cell's row. Enter with the table itself as source
                // falls back to SelectedFile. Any other source opens nothing.
                var target = RowFrom(e.Source) ?? (e.Source == sender ? model.SelectedFile : null);
                if (target is not null)
                {
                    model.OpenAsync(target.Entry);
                    e.Handled = true;
                }
            }
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (Model is not { } model)
            {
                return;
            }
            switch (e.Key)
            {
                // Backspace from a TextBox is left alone so it still deletes text in the search
                // box.
                case Key.Back when model.CanGoUp && e.Source is not TextBox:
                    model.GoUpCommand.Execute(null);
                    e.Handled = true;
                    break;
                // Escape is only consumed when there is a search term or results are shown;
                // otherwise it stays unhandled.
                case Key.Escape when model.SearchTerm.Length > 0 || model.ShowingSearchResults:
                    model.ClearSearchCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        }

        private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            // Right-clicking a row outside the selection selects just that row; right-clicking
            // inside a multi-selection keeps it, so the menu acts on all of it.
            if (Model is { } model && e.Source is Visual visual)
            {
                var row = (visual as TableViewRow
                    ?? visual.FindAncestorOfType<TableViewRow>())?.DataContext as FileRowViewModel;
                // The event is not marked handled, so the context menu still opens afterwards.
                if (row != null && !model.SelectedFiles.Contains(row))
                {
                    model.SelectedFiles.Clear();
                    model.SelectedFile = row;
                }
            }
        }

        private void OnCopyPath(object? sender, RoutedEventArgs e)
        {
            var row = Model?.SelectedFile;
            // Builds Domain + "/" + RelativePath. With no selection, null is passed, and CopyAsync
            // then does nothing.
            _ = CopyAsync(row is null ? null : $"{row.Entry.Domain}/{row.RelativePath}");
        }

        private void OnCopyFileId(object? sender, RoutedEventArgs e) =>
            _ = CopyAsync(Model?.SelectedFile?.FileIdText);

        private async Task CopyAsync(string? text)
        {
            // Null or empty text, or a missing top level or clipboard, skips the write silently.
            if (!string.IsNullOrEmpty(text) &&
                TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
            {
                await clipboard.SetTextAsync(text);
            }
        }
    }
}
