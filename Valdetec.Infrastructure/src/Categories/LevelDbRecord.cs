namespace Valdetec.Infrastructure.Categories;

/// <summary>One live key and its value from a LevelDB snapshot.</summary>
internal sealed record LevelDbRecord(byte[] Key, byte[] Value);
