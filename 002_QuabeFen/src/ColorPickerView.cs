/*
 * Builds the colour picker's whole layout in code rather than markup. InitializeComponent creates
 * each control, keeps it in the fields below, and subscribes the hex entries, sliders,
 * quick-colour buttons and Cancel/Apply buttons to the class's handlers.
 */
using Microsoft.Maui.Controls;

namespace QuabeFen
{
    public partial class ColorPickerView : global::Microsoft.Maui.Controls.ContentView
    {
        public enum LineType
        {
            Unselected = 0,
            Selected = 1,
        }

        private Label HeaderLabel;
        private Border PreviewBackground;
        /// <summary>
        /// Shown inside the PreviewBackground Border, so the label and the border show the preview
        /// text and background apart.
        /// </summary>
        private Label PreviewText;
        private Label QuickColorsLabel;
        private Label TextColorSectionLabel;
        private Label BackgroundColorSectionLabel;
        private Entry TextHexEntry;
        private Entry BgHexEntry;
        private Slider TextRedSlider, TextGreenSlider, TextBlueSlider, TextAlphaSlider;
        private Slider BgRedSlider, BgGreenSlider, BgBlueSlider, BgAlphaSlider;
        /// <summary>
        /// Value labels sit in the 40-wide third column of each channel row, beside their slider.
        /// </summary>
        private Label TextRedLabel, TextGreenLabel, TextBlueLabel, TextAlphaLabel;
        /// <summary>
        /// Index order matches the sliders: red, green, blue, alpha.
        /// </summary>
        private Label BgRedLabel, BgGreenLabel, BgBlueLabel, BgAlphaLabel;
        private Button ApplyButton;
        private Button CancelButton;

        /// <summary>
        /// Builds the picker in code for the 800x600 host frame: header, preview line, quick colours,
        /// then the text and background sections side by side (hex entry inside a Border, then R, G,
        /// B and A sliders from 0 to 255 with their values), and Cancel/Apply at the bottom. Texts
        /// are set by ApplyLocalization.
        /// </summary>
        private void InitializeComponent()
        {
            Label CreateLabel() => new Label { TextColor = Colors.Black, FontSize = 14, VerticalOptions = LayoutOptions.Center };
            Slider CreateSlider() => new Slider(0, 255, 0) { VerticalOptions = LayoutOptions.Center };

            // The Border around the hex entry is the one UpdateFocusIndicator highlights.
            View CreateSection(Label title, Entry hexEntry, EventHandler<TextChangedEventArgs> hexChanged,
                Slider[] sliders, Label[] values, EventHandler<ValueChangedEventArgs> sliderChanged)
            {
                var section = new VerticalStackLayout { Spacing = 6 };
                section.Add(title);
                hexEntry.TextChanged += hexChanged;
                section.Add(new Border { Stroke = Color.FromArgb("#CCCCCC"), StrokeThickness = 1, Padding = new Thickness(6, 0), Content = hexEntry });
                for (int i = 0; i < 4; i++)
                {
                    var row = new Grid { ColumnSpacing = 8, ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(20), new ColumnDefinition(GridLength.Star), new ColumnDefinition(40)) };
                    var channel = CreateLabel();
                    channel.Text = "RGBA"[i].ToString();
                    sliders[i].ValueChanged += sliderChanged;
                    row.Add(channel, 0);
                    row.Add(sliders[i], 1);
                    row.Add(values[i], 2);
                    section.Add(row);
                }
                return section;
            }

            BackgroundColor = Colors.White;
            var root = new VerticalStackLayout { Padding = new Thickness(20), Spacing = 10 };

            HeaderLabel = CreateLabel();
            HeaderLabel.FontSize = 18;
            HeaderLabel.FontAttributes = FontAttributes.Bold;
            root.Add(HeaderLabel);

            PreviewText = CreateLabel();
            PreviewText.FontSize = 20;
            PreviewBackground = new Border { Stroke = Color.FromArgb("#CCCCCC"), Padding = new Thickness(10), Content = PreviewText };
            root.Add(PreviewBackground);

            QuickColorsLabel = CreateLabel();
            root.Add(QuickColorsLabel);
            var quickColors = new HorizontalStackLayout { Spacing = 8 };
            foreach (var hex in new[] { "#FFFFFF", "#000000", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#00FFFF", "#FF00FF", "#FFA500", "#808080" })
            {
                var quickColorButton = new Button { BackgroundColor = Color.FromArgb(hex), BorderColor = Colors.Gray, BorderWidth = 1, WidthRequest = 40, HeightRequest = 40, CommandParameter = hex };
                quickColorButton.Clicked += OnQuickColorClicked;
                quickColors.Add(quickColorButton);
            }
            root.Add(quickColors);

            var sections = new Grid { ColumnSpacing = 20, ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)) };
            sections.Add(CreateSection(TextColorSectionLabel = CreateLabel(), TextHexEntry = new Entry { TextColor = Colors.Black }, OnTextHexEntryChanged,
                new[] { TextRedSlider = CreateSlider(), TextGreenSlider = CreateSlider(), TextBlueSlider = CreateSlider(), TextAlphaSlider = CreateSlider() },
                new[] { TextRedLabel = CreateLabel(), TextGreenLabel = CreateLabel(), TextBlueLabel = CreateLabel(), TextAlphaLabel = CreateLabel() },
                OnTextSliderChanged), 0);
            sections.Add(CreateSection(BackgroundColorSectionLabel = CreateLabel(), BgHexEntry = new Entry { TextColor = Colors.Black }, OnBgHexEntryChanged,
                new[] { BgRedSlider = CreateSlider(), BgGreenSlider = CreateSlider(), BgBlueSlider = CreateSlider(), BgAlphaSlider = CreateSlider() },
                new[] { BgRedLabel = CreateLabel(), BgGreenLabel = CreateLabel(), BgBlueLabel = CreateLabel(), BgAlphaLabel = CreateLabel() },
                OnBgSliderChanged), 1);
            root.Add(sections);

            var buttons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
            CancelButton = new Button { BackgroundColor = Color.FromArgb("#E0E0E0"), TextColor = Colors.Black, WidthRequest = 120 };
            CancelButton.Clicked += OnCancelClicked;
            buttons.Add(CancelButton);
            ApplyButton = new Button { BackgroundColor = Colors.Black, TextColor = Colors.White, WidthRequest = 120 };
            ApplyButton.Clicked += OnOkClicked;
            buttons.Add(ApplyButton);
            root.Add(buttons);

            Content = root;
        }
    }
}
