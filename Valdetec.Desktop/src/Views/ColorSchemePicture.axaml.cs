/*
 * Code-behind for a user control that loads its markup and exposes one string styled property,
 * GroupName, for setting from XAML.
 */
using Avalonia;
using Avalonia.Controls;

namespace Valdetec.Desktop.Views {
    
    public sealed partial class ColorSchemePicture : UserControl {
        
        /// <summary>
        /// A styled property, unlike a plain field, can take values from styles and bindings; the
        /// GroupName wrapper only forwards to it.
        /// </summary>
        public static readonly StyledProperty<string> GroupNameProperty =
            AvaloniaProperty.Register<ColorSchemePicture, string>(nameof(GroupName));
        
        public ColorSchemePicture() {
            InitializeComponent();
        }
        
        public string GroupName {
            get {
                return this.GetValue<string>(GroupNameProperty);
            }
            set {
                this.SetValue<string>(GroupNameProperty, value);
            }
        }
    }
}
