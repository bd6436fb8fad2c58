/*
 * Categories a backup domain can be placed in, ending with Other.
 */
namespace Valdetec.Core.Catalog;

public enum DomainCategory
{
    Home,
    CameraRoll,
    Media,
    App,
    AppGroup,
    AppPlugin,
    Health,
    Keychain,
    Wireless,
    SysContainer,
    SysSharedContainer,
    System,
    Other,
}
