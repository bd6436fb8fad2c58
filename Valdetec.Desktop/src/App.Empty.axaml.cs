using Avalonia;

namespace Valdetec.Desktop
{
    public partial class App : Application
    {
    }
}
