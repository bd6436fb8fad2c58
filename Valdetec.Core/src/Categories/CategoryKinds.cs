namespace Valdetec.Core.Categories;

// Kinds and states of the records the category providers read. Where callers use two names for one
// value, the second is declared equal to the first.

/// <summary>Where a message's visible text was decoded from.</summary>
public enum TextOrigin
{
    TextColumn,
    AttributedBody,
    Undecodable,
    Plain = TextColumn,
    Stored = TextColumn
}

/// <summary>A reaction sent onto a message; Emoji is a reaction carrying its own emoji.</summary>
public enum TapbackKind
{
    Loved,
    Liked,
    Disliked,
    Laughed,
    Emphasized,
    Questioned,
    Emoji,
    Sticker
}

/// <summary>How much of a note's body could be read.</summary>
public enum NoteBodyRecovery
{
    None,
    Plaintext,
    PasswordProtected,
    Undecodable,
    MissingOrMetadataOnly,
    RecoveredFromProtoBlob = Plaintext,
    Locked = PasswordProtected,
    LockedPasswordProtected = PasswordProtected,
    Unreadable = Undecodable,
    SnippetOnly = MissingOrMetadataOnly,
    UnavailableInDevice = MissingOrMetadataOnly
}

public enum VoicemailList
{
    Voicemail,
    Spam,
    Deleted,
    SpamSender = Spam
}

public enum SafariRecordKind
{
    Bookmark,
    ReadingList,
    History,
    SyncedTypedVisit,
    SyncedTab,
    SharedTab,
    OmniboxSelection,
    TopSite,
    ObservedSite,
    HistoryVisit = History,
    HistoryItem = History,
    Visit = History,
    SyncedTypedAddress = SyncedTypedVisit,
    CloudTab = SyncedTab,
    SharedLink = SharedTab,
    AddressBarPick = OmniboxSelection,
    FeatureUsage = ObservedSite
}

/// <summary>What kind of record was recovered from a database's free space.</summary>
public enum RecoveredKind
{
    Message,
    Call,
    Contact,
    Note,
    Visit,
    Browsing = Visit,
    BrowserHistory = Visit
}

/// <summary>Which free area of a SQLite file a recovered record came from.</summary>
public enum RecoveredFrom
{
    FreePage,
    FreedRow,
    Unallocated,
    UnparsedPage = FreePage,
    DeletedRow = FreedRow,
    FreeSpace = Unallocated
}

public enum DataSetValueKind
{
    Text,
    Number,
    Date,
    Boolean,
    Duration,
    Measure,
    Size,
    DateTime = Date,
    Flag = Boolean,
    Yes = Boolean,
    Bytes = Size
}

public enum PhotoScope
{
    All,
    Favorites,
    Hidden,
    RecentlyDeleted,
    RecentlyReadable,
    Library = All
}

public enum PhotoAlbumKind
{
    Root,
    Folder,
    Album
}

/// <summary>Where in the backup a photo's original lives.</summary>
public enum PhotoHome
{
    Library,
    PhotoStream,
    SharedAlbum,
    ComputerSync,
    SharedWithYou
}

public enum PhotoRecoveryEvidence
{
    NotInLibraryIndex,
    RecentlyDeleted
}

/// <summary>How a Live Photo's video was found: by the library's pairing or by sharing the image's file stem.</summary>
public enum LivePhotoPairing
{
    None,
    PairedVideo,
    SameStem,
    MovieAndImage = PairedVideo
}

public enum HealthValueKind
{
    Quantity,
    Category
}

public enum HealthAggregation
{
    Average,
    Sum,
    Total = Sum
}

public enum HealthChartGroup
{
    Activity,
    Heart,
    Sleep,
    Body,
    Vitals,
    Mobility,
    Hearing,
    Nutrition,
    LabResults,
    HeartTests,
    ClinicalVitals,
    Records,
    Journals,
    Other
}

public enum HealthChartKind
{
    Line,
    Bars,
    Stacked,
    Timeline,
    Range = Line,
    DailyTotal = Bars,
    Sleep = Stacked,
    Events = Timeline,
    Record = Timeline
}

public enum HealthRecordKind
{
    Other,
    LabResult,
    VitalSign,
    Medication,
    Condition,
    Allergy,
    Immunization,
    Procedure,
    Report,
    Note,
    Insurance,
    Observation,
    Blood,
    Measurement,
    Symptom,
    Vital = VitalSign,
    ClinicalNote = Note
}

/// <summary>
/// A stored unit and the conversion into it from the value as stored: value * Factor + Offset.
/// </summary>
public sealed record HealthUnit(string Unit, double Factor, double Offset)
{
    public double Convert(double stored) => stored * Factor + Offset;
}
