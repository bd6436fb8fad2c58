using Valdetec.Core.Library;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The confirmed restore hand-off from the restore wizard: what to restore, its already-computed
/// plan (so dispatch doesn't re-picture the byte sources), and where the data comes from.</summary>
public sealed record RestoreWizardChoice(RestoreRequest Request, RestorePlanPreview Preview, RestoreSourceOption Source);
