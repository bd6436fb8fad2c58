/*
 * Keeps one paper-size view model per settings store. The weak table creates it on first request
 * and ties its lifetime to the store, and it starts from the stored size or the region default.
 * Setting the size writes it back and saves the store, then raises change notices for the size,
 * both radio flags and the menu header. Without a store, each call returns a separate instance
 * that never saves.
 */
using System.Runtime.CompilerServices;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Shares one paper-size choice per settings store, so every report shows the current default.</summary>
public sealed class PdfPaperChoiceViewModel : ViewModelBase
{
    private static readonly ConditionalWeakTable<SettingsStore, PdfPaperChoiceViewModel> Shared = new();

    private readonly SettingsStore? _settings;
    private PdfPaperSize _size;

    private PdfPaperChoiceViewModel(SettingsStore? settings, PdfPaperSize size)
    {
        _settings = settings;
        _size = size;
    }

    public static PdfPaperChoiceViewModel For(SettingsStore? settings)
    {
        return settings is null
            ? new PdfPaperChoiceViewModel(null, PdfPaper.RegionDefault())
            : Shared.GetValue(
                settings,
                store => new PdfPaperChoiceViewModel(store, store.PaperSize ?? PdfPaper.RegionDefault()));
    }

    public PdfPaperSize Size
    {
        get => _size;
        set
        {
            // Returning early on an equal value avoids a redundant save and notifications.
            if (_size == value)
            {
                return;
            }

            _size = value;
            if (_settings is not null)
            {
                _settings.PaperSize = value;
                _settings.Save();
            }

            OnPropertyChanged(nameof(Size));
            OnPropertyChanged(nameof(IsA4));
            OnPropertyChanged(nameof(IsLetter));
            OnPropertyChanged(nameof(MenuHeader));
        }
    }

    // The two switches are mutually exclusive by construction.
    public bool IsA4
    {
        get => _size == PdfPaperSize.A4;
        set
        {
            // Unchecking a flag changes nothing, so only selecting the other size moves the choice
            // and one flag always stays set.
            if (value)
            {
                Size = PdfPaperSize.A4;
            }
        }
    }

    public bool IsLetter
    {
        get => _size == PdfPaperSize.Letter;
        set
        {
            if (value)
            {
                Size = PdfPaperSize.Letter;
            }
        }
    }

    public string MenuHeader => "PDF paper size: " + PdfPaper.Label(_size);
}
