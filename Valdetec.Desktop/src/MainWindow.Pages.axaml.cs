/*
 * Creates the window's page controls. Each Build...Page method makes one view and passes it to
 * BindVisibility, which ties the view's IsVisible to a boolean property named by a binding path.
 * Which pages show is therefore driven by the bound data, not by code here. BuildPagePanel returns
 * an empty Panel for holding pages.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Valdetec.Desktop.Views;

namespace Valdetec.Desktop
{
    public sealed partial class MainWindow : Window
    {
        private static Control BuildPagePanel() => new Panel();

        /// <summary>
        /// Each path string must match a property name on the data context exactly, since a
        /// misspelled path is not caught when compiling.
        /// </summary>
        private static Control BuildOverviewPage() => BindVisibility(new OverviewView(), "IsOverviewVisible");

        private static Control BuildFilesPage() => BindVisibility(new FilesView(), "IsFilesVisible");

        private static Control BuildCloudSyncPage() => BindVisibility(new ICloudSyncView(), "IsCloudSyncVisible");

        private static Control BuildContactsPage() => BindVisibility(new ContactsView(), "IsContactsVisible");

        private static Control BuildMessagesPage() => BindVisibility(new MessagesView(), "IsMessagesVisible");

        private static Control BuildPhotosPage() => BindVisibility(new PhotosView(), "IsPhotosVisible");

        private static Control BuildRecordsPage() => BindVisibility(new RecordsView(), "IsRecordsVisible");

        private static Control BuildHealthPage() => BindVisibility(new HealthView(), "IsHealthVisible");

        private static Control BuildCalendarPage() => BindVisibility(new CalendarView(), "IsCalendarVisible");

        private static Control BuildMoreDataPage() => BindVisibility(new MoreDataView(), "IsMoreDataVisible");

        private static Control BuildAppsPage() => BindVisibility(new AppsView(), "IsAppsVisible");

        private static Control BuildSpaceExplorerPage() => BindVisibility(new SpaceExplorerView(), "IsSpaceExplorerVisible");

        private static Control BuildMessengerHubPage() => BindVisibility(new MessengerHubView(), "IsMessengerHubVisible");

        private static Control BuildBackupSearchPage() => BindVisibility(new BackupSearchView(), "IsBackupSearchVisible");

        private static Control BuildTimelinePage() => BindVisibility(new TimelineView(), "IsTimelineVisible");

        private static Control BuildYearPage() => BindVisibility(new YearView(), "IsYearVisible");

        private static Control BindVisibility(Control page, string visibilityPath)
        {
            // The Binding gives only a path and no source, so it resolves against the page's
            // DataContext, which is inherited from its parent unless set on the page.
            page.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            // Returning the same instance lets every builder stay a single expression.
            return page;
        }
    }
}
