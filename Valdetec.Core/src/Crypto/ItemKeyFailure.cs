namespace Valdetec.Core.Crypto;

/// <summary>Why an item key blob did not unwrap.</summary>
public enum ItemKeyFailure
{
    None,
    MalformedBlob,
    ClassUnavailable,
    IntegrityCheckFailed
}
