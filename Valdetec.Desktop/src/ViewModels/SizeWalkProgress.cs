namespace Valdetec.Desktop.ViewModels;

/// <summary>One progress report of a running measurement: how far a tree is and how much it holds so far.</summary>
public sealed record SizeWalkProgress(double Fraction, long Files, long Bytes);
