/*
 * Creates a StackPanel with a Spacing of 4 from a context built on the given service provider, and
 * sets that property between BeginInit and EndInit so the panel is initialized as one batch.
 */
#pragma warning disable 1591, CS0169

namespace Valdetec.Desktop.Views {
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using CompiledAvaloniaXaml;
    
    
    public sealed partial class MessagesView : global::Avalonia.Controls.UserControl {
        
        private partial class XamlClosure_19 {
            
            public static object Build_4(global::System.IServiceProvider param) {
                CompiledAvaloniaXaml.XamlIlContext.Context<MessagesView> context = CreateContext(param);
                // The panel is stored as the context's intermediate root before its properties are
                // set.
                context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                // Spacing is set at Template priority, so a local value set on the panel outranks
                // it.
                object rootInst = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)rootInst).BeginInit();
                ((global::Avalonia.AvaloniaObject)rootInst).SetValue<double>(global::Avalonia.Controls.StackPanel.SpacingProperty, 4d, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)rootInst).EndInit();
                return rootInst;
            }
        }
    }
}
