namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Counts for the library's own destinations: <see cref="SavedBackups"/> is
/// how many backups are saved, and <see cref="Schedules"/> how many recurring
/// backups are set up.
/// </summary>
public readonly record struct LibraryContents(int SavedBackups, int Schedules);
