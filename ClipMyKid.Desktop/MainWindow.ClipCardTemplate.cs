/*
 * Builds, in code rather than markup, the template that draws each detected clip in the clip list
 * as a clickable card. Each time a row is created, the factory looks up shared converters and
 * brushes from the window's resources. It then builds a two-column grid with a thumbnail and
 * duration badge on the left, and the title, kind badge, time range, trigger summary and preview
 * button on the right. Every shown value is bound by property name against the row's data context.
 * The export checkbox and the preview button are wired to window handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ClipMyKid.Desktop;

public partial class MainWindow : Window
{
    // Row template for a single detected clip in the clip list.
    private IDataTemplate BuildClipRowTemplate()
    {
        // FuncDataTemplate<object> accepts any item and the factory ignores both arguments, so
        // every card is built the same way; a property the item lacks just leaves its binding
        // empty.
        return new FuncDataTemplate<object>((_, _) =>
        {
            // The as casts give null if a resource is missing or of another type, and the bindings
            // below then run without that conversion.
            var bytesToBitmap = this.FindResource("BytesToBitmap") as IValueConverter;
            var hexToBrush = this.FindResource("HexToBrush") as IValueConverter;

            var card = new Border
            {
                Background = this.FindResource("BgCardBrush") as IBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            card.Classes.Add("card");
            // At style priority, so the selected-card style in App.axaml can replace this grey border.
            card.SetValue(Border.BorderBrushProperty, this.FindResource("BorderSubtleBrush") as IBrush, BindingPriority.Style);

            // The fixed 108 column holds the 104-wide thumbnail frame; the star column gives the
            // details all remaining width.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("108,*") };
            card.Child = layout;

            // Thumbnail with duration badge
            var thumbFrame = new Border
            {
                Width = 104,
                Height = 64,
                CornerRadius = new CornerRadius(6),
                Background = new ImmutableSolidColorBrush(0xFF090D16),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2E3C56),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            Grid.SetColumn(thumbFrame, 0);
            layout.Children.Add(thumbFrame);

            var thumbGrid = new Grid();
            thumbFrame.Child = thumbGrid;

            // UniformToFill fills the 104×64 frame and may overflow it, so the frame's
            // ClipToBounds crops the excess.
            var thumb = new Image { Stretch = Stretch.UniformToFill };
            thumb.Bind(Image.SourceProperty, new Binding("ThumbnailJpeg") { Converter = bytesToBitmap });
            thumbGrid.Children.Add(thumb);

            // Added after the image in the same grid cell, so the badge draws on top of it at the
            // bottom-right corner.
            var durationBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xCC090D16),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(4)
            };
            thumbGrid.Children.Add(durationBadge);

            var durationText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFF8FAFC)
            };
            durationText.Bind(TextBlock.TextProperty, new Binding("DurationFormatted"));
            durationBadge.Child = durationText;

            // Details column
            var details = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            layout.Children.Add(details);

            // The title sits in the star column and the badge in the Auto column, so a long title
            // is trimmed with an ellipsis rather than pushing the badge out.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            details.Children.Add(header);

            var exportCheck = new CheckBox
            {
                FontWeight = FontWeight.Bold,
                FontSize = 12,
                MinHeight = 22,
                Padding = new Thickness(4, 0, 0, 0)
            };
            // TwoWay writes a click on the checkbox back into IsSelectedForExport on the item.
            exportCheck.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelectedForExport") { Mode = BindingMode.TwoWay });
            // IsCheckedChanged fires on every IsChecked change, so the handler also runs when the
            // binding pushes IsSelectedForExport in as a row gets its item, not only on user clicks.
            exportCheck.IsCheckedChanged += ClipExportCheck_Changed;
            header.Children.Add(exportCheck);

            var titleText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Making the title the checkbox content means clicking the title text also toggles the
            // export mark.
            exportCheck.Content = titleText;

            var kindBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1E293B),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(kindBadge, 1);
            header.Children.Add(kindBadge);

            var kindText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold
            };
            kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
            // The kind badge text and the trigger summary both take their colour from AccentHex,
            // so they always match.
            kindText.Bind(TextBlock.ForegroundProperty, new Binding("AccentHex") { Converter = hexToBrush });
            kindBadge.Child = kindText;

            var timeText = new TextBlock
            {
                FontSize = 11.5,
                Foreground = new ImmutableSolidColorBrush(0xFF38BDF8),
                Margin = new Thickness(0, 3, 0, 3)
            };
            timeText.Bind(TextBlock.TextProperty, new Binding("TimeRangeFormatted"));
            // When MonoFont is missing or not a FontFamily, the time text keeps the default font.
            if (this.FindResource("MonoFont") is FontFamily mono) timeText.FontFamily = mono;
            details.Children.Add(timeText);

            var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            details.Children.Add(footer);

            var summaryText = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            summaryText.Bind(TextBlock.TextProperty, new Binding("TriggerSummary"));
            summaryText.Bind(TextBlock.ForegroundProperty, new Binding("AccentHex") { Converter = hexToBrush });
            footer.Children.Add(summaryText);

            var previewButton = new Button
            {
                Content = "▶ Preview",
                Padding = new Thickness(7, 2, 7, 2),
                FontSize = 10.5
            };
            previewButton.Classes.Add("secondary");
            previewButton.Click += BtnPreviewSingleClip_Click;
            // An empty Binding targets the data context itself, so Tag holds the row's item and
            // the shared click handler can find which clip to preview.
            previewButton.Bind(Control.TagProperty, new Binding());
            Grid.SetColumn(previewButton, 1);
            footer.Children.Add(previewButton);

            // Only the outer Border is returned as the row's visual; its card class is what lets
            // styles target it.
            return card;
        });
    }
}
