using System.Collections.ObjectModel;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// The items a demo save kept after <see cref="DemoExport.Take{T}"/> cut it down.
/// </summary>
internal sealed class CappedExport<T>(IList<T> kept) : ReadOnlyCollection<T>(kept);
