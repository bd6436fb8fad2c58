using System.Buffers;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>The result of reading Facebook contact-store rows.</summary>
internal enum FacebookContactStoreState
{
    /// <summary>The backup has no readable contact-store database.</summary>
    NotPresent,

    /// <summary>Contact rows were read.</summary>
    Read,

    /// <summary>A contact-store database exists but rows could not be read.</summary>
    Unreadable,

    /// <summary>The database has no user contact collection.</summary>
    NoContactCollection,

    /// <summary>The database has several user contact collections, so none can be chosen safely.</summary>
    AmbiguousCollections,

    /// <summary>The contact collection is not the wide table this reader understands.</summary>
    UnsupportedContactLayout,
}
