/*
 * Builds, in code, the list cell for one song row on the difficulty-select page. LoadDataTemplate
 * lays out, on a seven-column, four-row grid, a drag handle, playlist number, icon, title and
 * artist marquees, a length pill with premium and total captions, two dividers, upper and lower
 * drop zones and a remove button. Plain bindings read the row's own item. AncestorBinding instead
 * reaches the nearest ancestor whose BindingContext is a DifficultySelectViewModel, for the
 * IsRound flag and the commands. Resource finds colors, fonts and converters in the parentValues
 * elements first and in the application's resources after, so parentValues must be filled before
 * LoadDataTemplate runs for element-level resources to take effect.
 */
using Xamarin.Forms;
using Galnovik.XamarinForms.Components;
using velreza.Controls;
using velreza.ViewModels;

namespace velreza.Views
{
    public partial class DifficultySelect : TopBarPageBase
    {
        private sealed partial class SelectedSongTemplate
        {
            /// <summary>
            /// Elements searched in order for resource keys; when null, only application resources
            /// are used.
            /// </summary>
            internal object[] parentValues;

            /// <summary>
            /// Each call builds a new cell and a new view tree, so no view instance is shared
            /// between rows.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();

                var grid = new Grid
                {
                    ColumnSpacing = 0d,
                    RowSpacing = 0d,
                };
                // A headless layout is left out of the native view tree and only positions its
                // children.
                CompressedLayout.SetIsHeadless(grid, true);
                // Two 1-unit rows frame two star rows, so the drop zones can split the cell into
                // an upper half (rows 0–1) and a lower half (rows 2–3), and the dividers sit in
                // bottom row 3.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
                // Star columns share in ratio 16:20:41:208 (sum 285) what the fixed columns 35,
                // 62/64 and 43 leave over; for example, a 375-wide phone row leaves 235, giving
                // column 4 about 171.5 and column 2 about 33.8. Column 0 holds nothing but spans.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(41, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(208, GridUnitType.Star) });
                // The OnIdiom value is cast to GridLength, giving 62 on phones and 64 on tablets,
                // the same widths lengthStack requests.
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = (GridLength)new OnIdiom<GridLength> { Phone = new GridLength(62), Tablet = new GridLength(64) }
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(43) });

                // Dragging is enabled only while the view model's IsRound is false, inverted by
                // BoolInverseConverter; the drag-starting command gets the row's item as its
                // parameter through the "." path.
                var drag = new DragGestureRecognizer();
                // OneTime takes the value when the binding resolves; later change notifications
                // for IsRound are not applied to this row.
                drag.SetBinding(DragGestureRecognizer.CanDragProperty,
                    AncestorBinding("IsRound", BindingMode.OneTime, (IValueConverter)Resource("BoolInverseConverter")));
                drag.SetBinding(DragGestureRecognizer.DragStartingCommandProperty,
                    AncestorBinding("DragStartedCommand", BindingMode.OneTime));
                drag.SetBinding(DragGestureRecognizer.DragStartingCommandParameterProperty, new Binding("."));
                grid.GestureRecognizers.Add(drag);

                var dragHandle = new SVGImage();
                // Spanning all four rows centers the handle over the full row height in column 1.
                Grid.SetRowSpan(dragHandle, 4);
                Grid.SetColumn(dragHandle, 1);
                dragHandle.SetBinding(VisualElement.IsVisibleProperty,
                    AncestorBinding("IsRound", BindingMode.OneTime, (IValueConverter)Resource("BoolInverseConverter")));
                // The image is given by embedded resource ID, not by file path.
                dragHandle.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.DifficultySelect.ThreeLines.svg");
                grid.Children.Add(dragHandle);

                var numberLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 12d,
                    HorizontalTextAlignment = TextAlignment.Center,
                };
                Grid.SetRowSpan(numberLabel, 4);
                Grid.SetColumn(numberLabel, 2);
                // OneWay, unlike the OneTime bindings around it, lets the number follow change
                // notifications raised by the item.
                numberLabel.SetBinding(Label.TextProperty, new Binding("NumInPlaylist", BindingMode.OneWay));
                numberLabel.TextColor = (Color)Resource("TextLightPrimary");
                numberLabel.VerticalTextAlignment = TextAlignment.Center;
                grid.Children.Add(numberLabel);

                var icon = new Image { HeightRequest = 35d };
                Grid.SetRowSpan(icon, 4);
                Grid.SetColumn(icon, 3);
                // Icon size is fixed at 35 by 35, matching the fixed 35-wide column 3.
                icon.SetBinding(Image.SourceProperty, new Binding("IconURL", BindingMode.OneTime));
                icon.WidthRequest = 35d;
                grid.Children.Add(icon);

                var titleStack = new StackLayout
                {
                    Padding = new Thickness(5d, 0d),
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.Center,
                };
                Grid.SetRowSpan(titleStack, 4);
                Grid.SetColumn(titleStack, 4);
                // Unlike the outer grid, this stack is kept as a real native view.
                CompressedLayout.SetIsHeadless(titleStack, false);

                var nameMarquee = new TextMarquee();
                nameMarquee.SetValue(TextMarquee.FontAttributesProperty, FontAttributes.Bold);
                nameMarquee.SetValue(TextMarquee.FontSizeProperty, 16d);
                // Both marquees request 18.42 height; the name aligns to its bottom and the artist
                // to its top, so the two lines meet at the stack's vertical center.
                nameMarquee.HeightRequest = 18.42;
                nameMarquee.SetBinding(TextMarquee.TextProperty, new Binding("Name", BindingMode.OneTime));
                nameMarquee.TextColor = (Color)Resource("TextLightPrimary");
                nameMarquee.SetValue(TextMarquee.VerticalTextAlignmentProperty, TextAlignment.End);
                titleStack.Children.Add(nameMarquee);

                var artistMarquee = new TextMarquee();
                artistMarquee.SetValue(TextMarquee.FontFamilyProperty, "GT America");
                artistMarquee.SetValue(TextMarquee.FontSizeProperty, 11d);
                artistMarquee.HeightRequest = 18.42;
                artistMarquee.SetBinding(TextMarquee.TextProperty, new Binding("Artist", BindingMode.OneTime));
                artistMarquee.TextColor = (Color)Resource("TextDarkSecondary");
                artistMarquee.SetValue(TextMarquee.VerticalTextAlignmentProperty, TextAlignment.Start);
                titleStack.Children.Add(artistMarquee);

                grid.Children.Add(titleStack);

                // EndAndExpand pushes the stack to the right edge of column 5, and its requested
                // width follows the same phone/tablet split as the column.
                var lengthStack = new StackLayout
                {
                    Padding = new Thickness(0d, 5d),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Spacing = 5d,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = new OnIdiom<double> { Phone = 62d, Tablet = 64d },
                };
                Grid.SetRowSpan(lengthStack, 4);
                Grid.SetColumn(lengthStack, 5);

                // The spacer and premiumLabel share the Premium binding and are both 10 high, so
                // when PREMIUM shows below the pill, an equal gap above keeps the pill centered.
                var premiumSpacer = new ContentView { HeightRequest = 10d };
                premiumSpacer.SetBinding(VisualElement.IsVisibleProperty, new Binding("Premium", BindingMode.OneTime));
                lengthStack.Children.Add(premiumSpacer);

                // Pill is cast to Forms9Patch.ContentView to set its fill and outline; the length
                // label becomes its content before the pill is added.
                var lengthPill = new Pill();
                ((Forms9Patch.ContentView)lengthPill).BackgroundColor = (Color)Resource("BackgroundDarkPrimary");
                lengthPill.SetValue(VisualElement.HeightRequestProperty, 18d);
                ((Forms9Patch.ContentView)lengthPill).OutlineColor = (Color)Resource("TextLightPrimary");

                var lengthLabel = new Forms9Patch.Label();
                // With Lines set to 1 and NoWrap, auto-fit by width keeps the length text on one
                // line within the pill's width.
                lengthLabel.SetValue(Forms9Patch.Label.AutoFitProperty, Forms9Patch.AutoFit.Width);
                lengthLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
                ((Label)lengthLabel).FontFamily = (string)Resource("Label-Standard-Medium");
                lengthLabel.SetValue(Label.FontSizeProperty, 14d);
                lengthLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
                lengthLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
                lengthLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
                lengthLabel.SetValue(Forms9Patch.Label.LinesProperty, 1);
                lengthLabel.SetBinding(Label.TextProperty, new Binding("Length", BindingMode.OneTime));
                ((Label)lengthLabel).TextColor = (Color)Resource("TextLightPrimary");
                lengthLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.Fill);
                lengthLabel.SetValue(Label.VerticalTextAlignmentProperty, TextAlignment.Center);
                lengthPill.SetValue(Forms9Patch.ContentView.ContentProperty, lengthLabel);
                lengthStack.Children.Add(lengthPill);

                var premiumLabel = new Label
                {
                    FontFamily = (string)Resource("Label-Standard-Medium"),
                    FontSize = 9d,
                    HeightRequest = 10d,
                    HorizontalTextAlignment = TextAlignment.Center,
                };
                // The caption text is fixed; only its visibility depends on the item.
                premiumLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Premium", BindingMode.OneTime));
                premiumLabel.Text = "PREMIUM";
                premiumLabel.TextColor = (Color)Resource("NeutralsGray2");
                premiumLabel.VerticalTextAlignment = TextAlignment.Start;
                lengthStack.Children.Add(premiumLabel);

                var totalLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontFamily = (string)Resource("Label-Standard-Medium"),
                    FontSize = 9d,
                    HeightRequest = 10d,
                    HorizontalTextAlignment = TextAlignment.Center,
                };
                // TotalPlaceholder drives three views: when true, TOTAL and totalDivider show;
                // when false, only the ordinary divider shows, so exactly one divider is visible
                // at a time.
                totalLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("TotalPlaceholder", BindingMode.OneWay));
                totalLabel.Text = "TOTAL";
                totalLabel.TextColor = (Color)Resource("TextLightPrimary");
                totalLabel.VerticalTextAlignment = TextAlignment.Start;
                lengthStack.Children.Add(totalLabel);

                grid.Children.Add(lengthStack);

                // The divider fills the 1-unit bottom row across all seven columns.
                var divider = new BoxView();
                Grid.SetRow(divider, 3);
                Grid.SetColumnSpan(divider, 7);
                divider.BackgroundColor = (Color)Resource("NeutralsDark1");
                divider.HeightRequest = 1d;
                divider.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("TotalPlaceholder", BindingMode.OneWay, (IValueConverter)Resource("BoolInverseConverter")));
                grid.Children.Add(divider);

                var totalDivider = new BoxView();
                Grid.SetRow(totalDivider, 3);
                Grid.SetColumnSpan(totalDivider, 7);
                totalDivider.BackgroundColor = (Color)Resource("TextDarkSecondary");
                totalDivider.HeightRequest = 1d;
                totalDivider.SetBinding(VisualElement.IsVisibleProperty, new Binding("TotalPlaceholder", BindingMode.OneWay));
                grid.Children.Add(totalDivider);

                // The drop zones are added after the visible content, so they sit above it and
                // catch drops over the whole width; a drop on the upper half sends the row's item
                // to TopDropCommand.
                var topDropZone = new ContentView();
                Grid.SetRow(topDropZone, 0);
                Grid.SetRowSpan(topDropZone, 2);
                Grid.SetColumnSpan(topDropZone, 7);
                var topDrop = new DropGestureRecognizer();
                topDrop.SetBinding(DropGestureRecognizer.DropCommandProperty, AncestorBinding("TopDropCommand", BindingMode.OneTime));
                topDrop.SetBinding(DropGestureRecognizer.DropCommandParameterProperty, new Binding("."));
                topDropZone.GestureRecognizers.Add(topDrop);
                grid.Children.Add(topDropZone);

                // The lower half of the row sends its item to BottomDropCommand, letting the view
                // model tell a drop before this row from one after it.
                var bottomDropZone = new ContentView();
                Grid.SetRow(bottomDropZone, 2);
                Grid.SetRowSpan(bottomDropZone, 2);
                Grid.SetColumnSpan(bottomDropZone, 7);
                var bottomDrop = new DropGestureRecognizer();
                bottomDrop.SetBinding(DropGestureRecognizer.DropCommandProperty, AncestorBinding("BottomDropCommand", BindingMode.OneTime));
                bottomDrop.SetBinding(DropGestureRecognizer.DropCommandParameterProperty, new Binding("."));
                bottomDropZone.GestureRecognizers.Add(bottomDrop);
                grid.Children.Add(bottomDropZone);

                // Star rows and columns around an 11-by-11 center cell put the X icon in the
                // middle of column 6, while the button spans all nine cells so the tap area is the
                // whole 43-wide column.
                var removeGrid = new Grid();
                Grid.SetRowSpan(removeGrid, 4);
                Grid.SetColumn(removeGrid, 6);
                // Headless like the outer grid, it only positions the icon and button.
                CompressedLayout.SetIsHeadless(removeGrid, true);
                removeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                removeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(11) });
                removeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                removeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                removeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(11) });
                removeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var removeIcon = new SVGImage();
                Grid.SetRow(removeIcon, 1);
                Grid.SetColumn(removeIcon, 1);
                // The icon, button and drag handle share the same inverted IsRound binding, so
                // rows can neither be removed nor dragged when IsRound is true.
                removeIcon.SetBinding(VisualElement.IsVisibleProperty,
                    AncestorBinding("IsRound", BindingMode.OneTime, (IValueConverter)Resource("BoolInverseConverter")));
                removeIcon.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Controls.X.svg");
                // The SVG is tinted with the NavBarIcon1 color.
                removeIcon.Color = (Color)Resource("NavBarIcon1");
                removeGrid.Children.Add(removeIcon);

                // The transparent button is added after the icon, so it lies above it and takes
                // the taps while the icon stays visible.
                var removeButton = new Button { BackgroundColor = Color.Transparent };
                Grid.SetRowSpan(removeButton, 3);
                Grid.SetColumnSpan(removeButton, 3);
                // RemoveContentCommand on the view model receives the row's item as its parameter.
                removeButton.SetBinding(Button.CommandProperty, AncestorBinding("RemoveContentCommand", BindingMode.OneTime));
                removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                removeButton.SetBinding(VisualElement.IsVisibleProperty,
                    AncestorBinding("IsRound", BindingMode.OneTime, (IValueConverter)Resource("BoolInverseConverter")));
                removeGrid.Children.Add(removeButton);

                // removeGrid is added last, so in column 6 it lies above the drop zones and keeps
                // receiving taps.
                grid.Children.Add(removeGrid);

                // The grid is the cell's whole view; the cell's binding context flows down to
                // every plain binding above.
                cell.View = grid;
                return cell;
            }

            /// <summary>
            /// The relative source walks up from the bound element to the first ancestor whose
            /// BindingContext is a DifficultySelectViewModel, and the path is resolved on that view
            /// model; a null converter passes values through unchanged.
            /// </summary>
            private static Binding AncestorBinding(string path, BindingMode mode, IValueConverter converter = null)
            {
                return new Binding(path, mode, converter,
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(DifficultySelectViewModel)));
            }

            private object Resource(string key)
            {
                // Elements that are not VisualElements, or whose Resources is null, are skipped;
                // the first element holding the key wins, in array order.
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return value;
                    }
                }
                // Application resources are used only when no element in parentValues defines the
                // key.
                return Application.Current.Resources[key];
            }
        }
    }
}
