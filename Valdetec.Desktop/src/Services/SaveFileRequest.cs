namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What a save dialog asks for: its title, the suggested name without extension, the extension
/// with its leading dot, and the name of that file type.
/// </summary>
public sealed record SaveFileRequest(string Title, string SuggestedName, string Extension, string TypeName)
{
    /// <summary>A spreadsheet save.</summary>
    public static SaveFileRequest Csv(string title, string suggestedName) =>
        new(title, suggestedName, ".csv", "CSV spreadsheet");

    /// <summary>A save of one file under its own name; the type comes from the name's extension.</summary>
    public static SaveFileRequest ForFile(string title, string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return string.IsNullOrEmpty(extension)
            ? new SaveFileRequest(title, fileName, string.Empty, "File")
            : new SaveFileRequest(title, Path.GetFileNameWithoutExtension(fileName), extension,
                extension.TrimStart('.').ToUpperInvariant() + " file");
    }

    /// <summary>The chosen path, with this request's extension added when the path does not end in it.</summary>
    public string WithExtension(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return Extension.Length == 0 || path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? path : path + Extension;
    }

    /// <summary>
    /// The name an app recorded for a file, when it has one, keeping the stored file's extension
    /// when the recorded name lacks it; otherwise the stored name.
    /// </summary>
    public static string RecordedName(string? recordedName, string storedName)
    {
        if (string.IsNullOrWhiteSpace(recordedName))
            return storedName;
        var recorded = Path.GetFileName(recordedName.Trim());
        if (recorded.Length == 0)
            return storedName;
        var extension = Path.GetExtension(storedName);
        return Path.HasExtension(recorded) || extension.Length == 0 ? recorded : recorded + extension;
    }
}
