/*
 * Builds the item template that shows each item as a text block bound to its Name property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Platform.Storage;

namespace ClipMyKid.Desktop;

public partial class MainWindow : Window
{
    private static IDataTemplate CreateItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            // The template accepts any object, so Name is looked up by name on each item at
            // runtime.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        });
}
