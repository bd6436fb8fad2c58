using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using FluentIcons.Common;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Соответствие доменных значений и иконок Fluent: wizard, файловый обозреватель,
/// дерево, карточка файла. Подобрано из справочника SFSymbol→Symbol (Docs/design/reference/
/// FluentIcons-SFSymbols-Comparison.csv): семантическая близость прежде всего, затем визуальное
/// родство. Предупреждения/информация идут парой Warning+Info — как в справочнике Apple.
/// </summary>
public static class Icons
{
    /// <summary>Знак приложения (логотип на карточках) — <c>apps</c> ≡ <c>square.grid.2x2</c>.</summary>
    public const Symbol AppMark = Symbol.Apps;

    /// <summary>
    /// These are const, so each value is copied into its call sites at compile time, and other
    /// assemblies see a change only after they are rebuilt. The switch methods below repeat many of
    /// these symbols as literals, such as Backpack for NodeKind.Backup, so a change here must be
    /// made there too.
    /// </summary>
    public const Symbol Backup = Symbol.Backpack;          // externaldrive/tray/archivebox
    /// <summary>
    /// Tag is also the fallback of ForCategory and the icon of NodeKind.Category, so an unmapped
    /// category looks the same as a category node.
    /// </summary>
    public const Symbol Category = Symbol.Tag;
    public const Symbol Domain = Symbol.AppFolder;         // square.folder
    /// <summary>
    /// Folder is shared by Files below and by ForKind for both Directory and Archive, so all of
    /// these render identically.
    /// </summary>
    public const Symbol Folder = Symbol.Folder;
    public const Symbol FolderOpen = Symbol.FolderOpen;    // 1:1 ↔ folder.fill/badge.plus
    /// <summary>
    /// Document is also the ForKind fallback, so any node kind not listed there shows as a file.
    /// </summary>
    public const Symbol File = Symbol.Document;            // doc.text
    public const Symbol Symlink = Symbol.Link;             // link.badge.plus
    /// <summary>
    /// ForMessenger also gives LockClosed to Threema, so this symbol alone does not tell encryption
    /// state apart from that app.
    /// </summary>
    public const Symbol Encrypted = Symbol.LockClosed;     // 1:1 ↔ lock.fill
    public const Symbol NotEncrypted = Symbol.LockOpen;    // 1:1 ↔ lock.slash
    public const Symbol DeviceBound = Symbol.Phone;        // 1:1 ↔ iphone
    public const Symbol Readable = Symbol.Checkmark;       // checkmark.circle.fill
    public const Symbol Unreadable = Symbol.Prohibited;    // nosign
    public const Symbol Warning = Symbol.Warning;          // 1:1 ↔ exclamationmark.triangle.fill
    public const Symbol Info = Symbol.Info;                // info.circle
    public const Symbol ReadOnly = Symbol.ShieldCheckmark; // hand.raised.fill — только чтение
    public const Symbol DriveSpace = Symbol.Storage;    // internaldrive
    public const Symbol LowBattery = Symbol.Battery2;    // 1:1 ↔ battery.25percent
    public const Symbol Disconnected = Symbol.PhoneDismiss;    // iphone.slash
    public const Symbol AutomaticBackup = Symbol.ArrowRepeatAll; // arrow.triangle.2.circlepath

    // Индикаторы экрана анализа и папки резервной копии: назначение зафиксировано;
    // визуальный разброс допустим, если аналога по доменной семантике нет (прямое указание заказчика).
    public const Symbol Overview = Symbol.Grid;     // circle.grid.2x2 — «общий вид»
    /// <summary>
    /// This is the same symbol as Folder, so the two can only be told apart by their labels.
    /// </summary>
    public const Symbol Files = Symbol.Folder;               // rectangle.split.3x1
    public const Symbol SpaceExplorer = Symbol.DataUsage;    // chart.pie; визуально родись к DriveSpace
    public const Symbol DataBundle = Symbol.Archive;     // shippingbox — норма/упаковка данных
    public const Symbol Timeline = Symbol.Timer;             // clock.arrow.circlepath — «история»
    public const Symbol YearView = Symbol.CalendarClock;     // calendar.badge.clock — «по времени»
    public const Symbol Statistics = Symbol.Board;           // chart.bar.doc.horizontal
    public const Symbol People = Symbol.People;              // 1:1 ↔ person.2
    public const Symbol Devices = Symbol.PhoneTablet;        // ipad.and.iphone
    /// <summary>
    /// Photos through MoreData match the ForCategory cases one for one. That method spells the
    /// symbols out itself, so edit both together.
    /// </summary>
    public const Symbol Photos = Symbol.ImageMultiple;       // photo.on.rectangle.angled
    /// <summary>
    /// Chat is also the icon for IMessage and the fallback for unlisted apps in ForMessenger.
    /// </summary>
    public const Symbol Messages = Symbol.Chat;              // 1:1 ↔ message
    /// <summary>
    /// ForMessenger gives TextBubble to several apps, so it does not point to a single app.
    /// </summary>
    public const Symbol Messengers = Symbol.Chat;      // byte; ориентир справочника
    public const Symbol Contacts = Symbol.ContactCard;       // rectangle.portrait.and.arrow.right.fill
    /// <summary>
    /// ForMessenger gives Call to Viber as well.
    /// </summary>
    public const Symbol CallHistory = Symbol.Call;           // 1:1 ↔ phone.fill
    public const Symbol Voicemail = Symbol.Voicemail;  // recordingtape
    public const Symbol Notes = Symbol.TextEditStyle;        // square.and.pencil
    public const Symbol VoiceMemos = Symbol.Mic;             // waveform
    public const Symbol Calendar = Symbol.CalendarMonth;     // 1:1 ↔ calendar
    public const Symbol Safari = Symbol.CompassNorthwest;             // safari
    public const Symbol Recovered = Symbol.Archive;          // trash.fill; сигнал «была удалена»
    public const Symbol Health = Symbol.Heart;               // 1:1 ↔ heart.fill
    public const Symbol MoreData = Symbol.ShoppingBag;       // externaldrive

    public const Symbol BackingUp = Symbol.ArrowSync;            // 1:1 ↔ arrow.2.circlepath
    public const Symbol OpenFolder = Symbol.FolderArrowRight;
    public const Symbol Extract = Symbol.ArrowExport;         // 1:1 ↔ square.and.arrow.up
    public const Symbol Search = Symbol.Search;                  // 1:1 ↔ magnifyingglass
    public const Symbol Dismiss = Symbol.Dismiss;                // 1:1 ↔ xmark
    public const Symbol Refresh = Symbol.ArrowClockwise;         // 1:1 ↔ arrow.clockwise
    public const Symbol Expanded = Symbol.ChevronDown;           // 1:1 ↔ chevron.down
    public const Symbol Collapsed = Symbol.ChevronRight;         // 1:1 ↔ chevron.right
    /// <summary>
    /// This is the same symbol as Collapsed, so the separator looks like a collapsed node's
    /// chevron.
    /// </summary>
    public const Symbol Separator = Symbol.ChevronRight;         // разделитель «рабочего стола» macOS
    public const Symbol SortAscending = Symbol.ChevronUp;        // chevron.up
    /// <summary>
    /// This is the same symbol as Expanded, and SortAscending is the only up chevron here.
    /// </summary>
    public const Symbol SortDescending = Symbol.ChevronDown;     // chevron.down

    public const Symbol WindowMinimize = Symbol.Subtract;
    public const Symbol WindowMaximize = Symbol.Maximize;
    public const Symbol WindowRestore = Symbol.SquareMultiple;
    /// <summary>
    /// This is the same symbol as Dismiss, so changing one does not change the other.
    /// </summary>
    public const Symbol WindowClose = Symbol.Dismiss;            // 1:1 ↔ xmark

    /// <summary>Иконка мессенджера — карточка источника и фильтры сообщений.</summary>
    public static Symbol ForMessenger(MessengerAppId app) => app switch
    {
        MessengerAppId.IMessage => Symbol.Chat,              // message
        MessengerAppId.Viber => Symbol.Call,                 // phone.fill
        MessengerAppId.WhatsApp => Symbol.Chat,        // byte
        MessengerAppId.Telegram => Symbol.Send,              // paperplane.fill — telegram-app
        MessengerAppId.Threema => Symbol.LockClosed,         // lock.fill — основное Threema
        MessengerAppId.Signal => Symbol.Share,               // 1:1 ↔ link
        MessengerAppId.WeChat => Symbol.ChatBubblesQuestion, // ellipsis.bubble.fill — WeChat
        MessengerAppId.X => Symbol.ChatSparkle,            // byte
        MessengerAppId.Instagram => Symbol.Camera,        // camera.metering.multispot
        MessengerAppId.FacebookMessenger => Symbol.Comment,  // message.badge.filled.fill
        MessengerAppId.Skype => Symbol.VideoSwitch,          // video.fill
        MessengerAppId.KakaoTalk => Symbol.ChatMultiple,     // message.badge.filled.fill
        MessengerAppId.Line => Symbol.Comment,                // message.badge.filled.fill
        MessengerAppId.Gmail => Symbol.Mail,                 // 1:1 ↔ envelope
        MessengerAppId.Messenger => Symbol.Comment,          // message.badge.filled.fill
        MessengerAppId.TikTok => Symbol.VideoSwitch,         // video.fill
        MessengerAppId.Zoom => Symbol.VideoSwitch,           // video.fill
        MessengerAppId.Snapchat => Symbol.Comment,           // message.badge.filled.fill
        MessengerAppId.VkTeams => Symbol.Chat,         // byte
        MessengerAppId.MailRu => Symbol.Chat,          // byte
        MessengerAppId.Mattermost => Symbol.LeafOne,            // leaf.fill — mattermost-app
        MessengerAppId.Pachca => Symbol.Chat,          // byte
        MessengerAppId.IceChat => Symbol.WeatherSnowflake,          // snowflake
        MessengerAppId.Discord => Symbol.Comment,            // message.badge.filled.fill
        MessengerAppId.Soniq => Symbol.Chat,           // byte
        MessengerAppId.Happy => Symbol.Lightbulb,            // byte/bulb — «счастливый»
        _ => Symbol.Chat,
    };

    /// <summary>Иконка категории данных — карточки обзора, логические разделы, фильтры.</summary>
    public static Symbol ForCategory(CategoryId category) => category switch
    {
        CategoryId.Photos => Symbol.ImageMultiple,      // photo.on.rectangle.angled
        CategoryId.Messages => Symbol.Chat,             // message
        CategoryId.Contacts => Symbol.ContactCard,      // rectangle.portrait.and.arrow.right.fill
        CategoryId.Calls => Symbol.Call,                // phone.fill
        CategoryId.Voicemail => Symbol.Voicemail, // recordingtape
        CategoryId.Notes => Symbol.TextEditStyle,       // square.and.pencil
        CategoryId.VoiceMemos => Symbol.Mic,            // waveform
        CategoryId.Calendar => Symbol.CalendarMonth,    // calendar
        CategoryId.Browsers => Symbol.CompassNorthwest,          // safari
        CategoryId.Recovered => Symbol.Archive,    // trash.fill
        CategoryId.Health => Symbol.Heart,          // heart.fill
        CategoryId.MoreData => Symbol.ShoppingBag,  // externaldrive — без привязки к типу
        _ => Symbol.Tag,
    };

    /// <summary>Типовое название категории данных — карточки обзора, страницы, заголовки разделов.</summary>
    public static string CategoryTitle(CategoryId category) => category switch
    {
        CategoryId.Photos => "Photos",
        CategoryId.Messages => "Messages",
        CategoryId.Contacts => "Contacts",
        CategoryId.Calls => "Calls",
        CategoryId.Voicemail => "Voicemail",
        CategoryId.Notes => "Notes",
        CategoryId.VoiceMemos => "Voice Memos",
        CategoryId.Calendar => "Calendar",
        CategoryId.Browsers => "Browsers",
        CategoryId.Recovered => "Deleted items",
        CategoryId.Health => "Health",
        CategoryId.MoreData => "More data",
        _ => category.ToString(),
    };

    /// <summary>Иконка узла дерева данных — аудит назначения иконок заказчиком: папка — папка, файл — файл.</summary>
    public static Symbol ForKind(NodeKind kind) => kind switch
    {
        NodeKind.Backup => Symbol.Backpack,             // externaldrive — резервная копия
        NodeKind.Group => Symbol.Tag,                  // folder.badge.magnifyingglass → ярлык категории
        NodeKind.Domain => Symbol.AppFolder,            // folder
        NodeKind.Directory => Symbol.Folder,            // folder
        NodeKind.SynthesizedDirectory => Symbol.Folder,             // тот же тип ресурса — папка
        NodeKind.Symlink => Symbol.Link,                // link.badge.plus
        _ => Symbol.Document,                           // doc — файл до распознавания
    };
}
