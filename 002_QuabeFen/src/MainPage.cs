/*
 * Builds the whole page in code. A root grid holds the WebView and its loading panel in the
 * stretching top row, a hidden status strip in the bottom row, and a floating settings button.
 * Overlays for settings, navigation errors, a PIN keypad, an image manager and a color picker are
 * stacked on top. All of them start hidden and are wired to event handlers for display.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System;
using Windows.ApplicationModel;

namespace QuabeFen
{
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        /// <summary>
        /// Starts at opacity 0 and shares its grid cell with LoadingView, so only the loading panel
        /// shows at first.
        /// </summary>
        private WebView MainWebView;
        private StackLayout LoadingView;
        private Label LoadingLabel;
        private Label LoadingSubtitleLabel;
        private Button ManualInstallButton;
        private Label StatusLabel;
        private Button ConfigButton;
        private Grid ConfigOverlay;
        private Label HeaderLabel;
        private Button GeneralTabButton;
        private Button CustomerScreenTabButton;
        private Grid TabContentContainer;
        private Grid GeneralTabContent;
        private Label UrlLabel;
        private Entry UrlEntry;
        private Label LanguageLabel;
        private Picker LanguagePicker;
        private Label FullscreenLabel;
        private Switch FullscreenStartupSwitch;
        private Label XmlPrintersLabel;
        private Switch XmlPrintersSwitch;
        private Label FullLoggingLabel;
        private Switch FullLoggingSwitch;
        private Label PinProtectionLabel;
        private Switch PinProtectionSwitch;
        private Label PinEntryLabel;
        /// <summary>
        /// Takes numeric input masked as a password, capped at 6 characters, and is hidden along
        /// with its label until shown.
        /// </summary>
        private Entry PinEntry;
        private Grid CustomerScreenTabContent;
        private Label ShowCustomerScreenLabel;
        private Switch ShowCustomerScreenSwitch;
        private Label CustomerScreenNumberLabel;
        private Picker CustomerScreenNumberPicker;
        private Label CustomerScreenTemplateLabel;
        private Picker CustomerScreenTemplatePicker;
        private Label CustomerScreenLinesLabel;
        private Picker CustomerScreenLinesPicker;
        private Label CustomerScreenEffectLabel;
        private Picker CustomerScreenEffectPicker;
        private Label FontFamilyLabel;
        private Picker FontFamilyPicker;
        private Label FontSizeLabel;
        private Picker FontSizePicker;
        private Label FontWeightLabel;
        private Picker FontWeightPicker;
        private Button NormalLineColorButton;
        private Button SelectedLineColorButton;
        private Button ExitButton;
        private Button ForceRevalidationButton;
        private Button CancelButton;
        private Button ApplyButton;
        private Grid ErrorOverlay;
        private Label ErrorTitleLabel;
        private Label ErrorMessageLabel;
        private Label ErrorUrlLabel;
        private Button ErrorConfigButton;
        /// <summary>
        /// ZIndex 1000 puts the keypad above the settings overlay but below ErrorOverlay at 2000.
        /// </summary>
        private Grid PinKeypadOverlay;
        private Label PinKeypadTitle;
        private Label PinDisplay;
        private Button PinKeypadCancel;
        /// <summary>
        /// No row is set on this overlay or on ColorPickerOverlay, so they cover only grid row 0,
        /// unlike the other overlays that span both rows.
        /// </summary>
        private Grid ImageManagerOverlay;
        private ContentView ImageManagerHost;
        private Grid ColorPickerOverlay;
        private ContentView ColorPickerHost;

        /// <summary>
        /// The local helpers set grid row and column before returning, so each control only needs
        /// to be added to its parent. Among children with equal ZIndex, the order of
        /// rootGrid.Children.Add decides which one draws on top.
        /// </summary>
        private void InitializeComponent()
        {
            var pageBackground = Color.FromArgb("#DBDBDB");
            var accentColor = Color.FromArgb("#F15742");
            var panelBackground = Color.FromArgb("#F0F0F0");
            var inactiveTabBackground = Color.FromArgb("#E0E0E0");
            var lightButtonBackground = Color.FromArgb("#F2F2F2");
            var overlayBackground = new Color(0f, 0f, 0f, 0.8f);
            var dimBackground = Color.FromRgba(0, 0, 0, 128);

            Label CreateLabel(string text, int row, int column)
            {
                var label = new Label
                {
                    Text = text,
                    TextColor = Colors.Black,
                    FontSize = 12,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, column);
                return label;
            }

            Switch CreateSwitch(int row, int column, EventHandler<ToggledEventArgs> toggled)
            {
                var toggle = new Switch
                {
                    ThumbColor = Colors.Black,
                    VerticalOptions = LayoutOptions.Center,
                    OnColor = accentColor
                };
                toggle.Toggled += toggled;
                Grid.SetRow(toggle, row);
                Grid.SetColumn(toggle, column);
                return toggle;
            }

            Picker CreatePicker(int row, int column)
            {
                var picker = new Picker
                {
                    FontSize = 12,
                    TextColor = Colors.Black,
                    BackgroundColor = Colors.White,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill
                };
                Grid.SetRow(picker, row);
                Grid.SetColumn(picker, column);
                return picker;
            }

            Button CreateKeypadButton(string text, int row, int column, Color background, EventHandler clicked)
            {
                var button = new Button
                {
                    Text = text,
                    BackgroundColor = background,
                    TextColor = Colors.Black,
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold
                };
                button.Clicked += clicked;
                Grid.SetRow(button, row);
                Grid.SetColumn(button, column);
                return button;
            }

            Title = "";
            BackgroundColor = pageBackground;
            Padding = new Thickness(0);

            var rootGrid = new Grid { RowSpacing = 0 };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Browser and loading screen
            var browserGrid = new Grid();
            Grid.SetRow(browserGrid, 0);

            MainWebView = new WebView
            {
                Opacity = 0,
                BackgroundColor = pageBackground
            };
            MainWebView.Navigating += OnWebViewNavigating;
            MainWebView.Navigated += OnWebViewNavigated;
            browserGrid.Children.Add(MainWebView);

            LoadingView = new StackLayout
            {
                BackgroundColor = pageBackground,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10
            };
            LoadingView.Children.Add(new ActivityIndicator
            {
                IsRunning = true,
                Color = accentColor
            });

            LoadingLabel = new Label
            {
                Text = "Initializing app, please wait...",
                TextColor = Colors.Black,
                BackgroundColor = pageBackground,
                HorizontalOptions = LayoutOptions.Center
            };
            LoadingView.Children.Add(LoadingLabel);

            LoadingSubtitleLabel = new Label
            {
                Text = "...",
                FontSize = 14,
                TextColor = Colors.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 640,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 25,
                MinimumHeightRequest = 60,
                WidthRequest = 400,
                Padding = new Thickness(10, 0),
                Margin = new Thickness(20, 10, 20, 20),
                BackgroundColor = Colors.Transparent
            };
            LoadingView.Children.Add(LoadingSubtitleLabel);

            ManualInstallButton = new Button
            {
                Text = "Download WebView2",
                IsVisible = false
            };
            ManualInstallButton.Clicked += OnManualInstallClicked;
            LoadingView.Children.Add(ManualInstallButton);

            browserGrid.Children.Add(LoadingView);
            rootGrid.Children.Add(browserGrid);

            StatusLabel = new Label
            {
                Text = "🌐 Ready",
                BackgroundColor = overlayBackground,
                TextColor = Colors.White,
                FontSize = 12,
                Padding = new Thickness(10, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                IsVisible = false
            };
            Grid.SetRow(StatusLabel, 1);
            rootGrid.Children.Add(StatusLabel);

            ConfigButton = new Button
            {
                Text = "⚙\uFE0F",
                BackgroundColor = Colors.LightGray,
                TextColor = Colors.Black,
                CornerRadius = 25,
                WidthRequest = 50,
                HeightRequest = 50,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(-20),
                Opacity = 0.8,
                FontSize = 20
            };
            ConfigButton.Clicked += OnConfigButtonClicked;
            rootGrid.Children.Add(ConfigButton);

            // Settings overlay
            ConfigOverlay = new Grid
            {
                IsVisible = false,
                BackgroundColor = overlayBackground
            };
            Grid.SetRow(ConfigOverlay, 0);
            Grid.SetRowSpan(ConfigOverlay, 2);

            var configPanel = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 650,
                MaximumHeightRequest = 500,
                BackgroundColor = panelBackground,
                Padding = new Thickness(5),
                RowSpacing = 10,
                ColumnSpacing = 10
            };
            if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
            {
                configPanel.WidthRequest = 800;
                configPanel.MaximumWidthRequest = 800;
            }
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var configHeader = new Grid
            {
                BackgroundColor = Colors.White,
                Padding = new Thickness(10, 5)
            };
            Grid.SetRow(configHeader, 0);
            HeaderLabel = new Label
            {
                Text = "ZendeNor v1.00",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Colors.Black,
                BackgroundColor = Colors.White
            };
            configHeader.Children.Add(HeaderLabel);
            configPanel.Children.Add(configHeader);

            var tabsGrid = new Grid
            {
                Padding = new Thickness(0),
                RowSpacing = 0
            };
            Grid.SetRow(tabsGrid, 1);
            tabsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tabsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var tabButtonsGrid = new Grid
            {
                ColumnSpacing = 0,
                BackgroundColor = inactiveTabBackground
            };
            Grid.SetRow(tabButtonsGrid, 0);
            tabButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            tabButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            GeneralTabButton = new Button
            {
                Text = "⚙\uFE0F Geral",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
                BorderColor = Colors.Transparent,
                CornerRadius = 0,
                HeightRequest = 40
            };
            Grid.SetColumn(GeneralTabButton, 0);
            GeneralTabButton.Clicked += OnGeneralTabClicked;
            tabButtonsGrid.Children.Add(GeneralTabButton);

            CustomerScreenTabButton = new Button
            {
                Text = "🖥\uFE0F Monitor de Cliente",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = inactiveTabBackground,
                TextColor = Color.FromArgb("#666666"),
                BorderColor = Colors.Transparent,
                CornerRadius = 0,
                HeightRequest = 40
            };
            Grid.SetColumn(CustomerScreenTabButton, 1);
            CustomerScreenTabButton.Clicked += OnCustomerScreenTabClicked;
            tabButtonsGrid.Children.Add(CustomerScreenTabButton);

            tabsGrid.Children.Add(tabButtonsGrid);

            var tabScrollView = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Always
            };
            Grid.SetRow(tabScrollView, 1);

            TabContentContainer = new Grid
            {
                Padding = new Thickness(10),
                RowSpacing = 8
            };

            // General tab
            GeneralTabContent = new Grid
            {
                IsVisible = true,
                RowSpacing = 8
            };
            for (int i = 0; i < 6; i++)
                GeneralTabContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GeneralTabContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            GeneralTabContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            UrlLabel = CreateLabel("Endereço:", 0, 0);
            UrlLabel.WidthRequest = 190;
            GeneralTabContent.Children.Add(UrlLabel);

            UrlEntry = new Entry
            {
                Text = "http://localhost/peltetor4/MainPage.aspx",
                TextColor = Colors.Black,
                BackgroundColor = Colors.White,
                Placeholder = "Digite o URL...",
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetRow(UrlEntry, 0);
            Grid.SetColumn(UrlEntry, 1);
            UrlEntry.Focused += OnUrlEntryFocused;
            UrlEntry.Unfocused += OnUrlEntryUnfocused;
            GeneralTabContent.Children.Add(UrlEntry);

            LanguageLabel = CreateLabel("Idioma:", 1, 0);
            LanguageLabel.WidthRequest = 190;
            GeneralTabContent.Children.Add(LanguageLabel);

            LanguagePicker = CreatePicker(1, 1);
            LanguagePicker.SelectedIndexChanged += OnLanguageChanged;
            LanguagePicker.Items.Add("Português");
            LanguagePicker.Items.Add("English");
            LanguagePicker.Items.Add("Español");
            GeneralTabContent.Children.Add(LanguagePicker);

            FullscreenLabel = CreateLabel("Iniciar em ecrã completo:", 2, 0);
            FullscreenLabel.WidthRequest = 190;
            GeneralTabContent.Children.Add(FullscreenLabel);

            FullscreenStartupSwitch = CreateSwitch(2, 1, OnFullscreenStartupToggled);
            GeneralTabContent.Children.Add(FullscreenStartupSwitch);

            XmlPrintersLabel = CreateLabel("Usar impressoras XML:", 3, 0);
            XmlPrintersLabel.WidthRequest = 190;
            GeneralTabContent.Children.Add(XmlPrintersLabel);

            XmlPrintersSwitch = CreateSwitch(3, 1, OnXmlPrintersToggled);
            GeneralTabContent.Children.Add(XmlPrintersSwitch);

            FullLoggingLabel = CreateLabel("Log completo:", 4, 0);
            FullLoggingLabel.WidthRequest = 190;
            GeneralTabContent.Children.Add(FullLoggingLabel);

            FullLoggingSwitch = CreateSwitch(4, 1, OnFullLoggingToggled);
            GeneralTabContent.Children.Add(FullLoggingSwitch);

            PinProtectionLabel = CreateLabel("Proteger configurações com PIN:", 5, 0);
            PinProtectionLabel.WidthRequest = 190;
            GeneralTabContent.Children.Add(PinProtectionLabel);

            var pinGrid = new Grid { ColumnSpacing = 5 };
            Grid.SetRow(pinGrid, 5);
            Grid.SetColumn(pinGrid, 1);
            pinGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pinGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pinGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            PinProtectionSwitch = CreateSwitch(0, 0, OnPinProtectionToggled);
            pinGrid.Children.Add(PinProtectionSwitch);

            PinEntryLabel = CreateLabel("PIN:", 0, 1);
            PinEntryLabel.Margin = new Thickness(10, 0, 5, 0);
            PinEntryLabel.IsVisible = false;
            pinGrid.Children.Add(PinEntryLabel);

            PinEntry = new Entry
            {
                Text = "",
                TextColor = Colors.Black,
                BackgroundColor = Colors.White,
                Placeholder = "4-6 dígitos",
                FontSize = 12,
                Keyboard = Keyboard.Numeric,
                MaxLength = 6,
                IsPassword = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 100,
                IsVisible = false
            };
            Grid.SetColumn(PinEntry, 2);
            PinEntry.Focused += OnPinEntryFocused;
            PinEntry.Unfocused += OnPinEntryUnfocused;
            pinGrid.Children.Add(PinEntry);

            GeneralTabContent.Children.Add(pinGrid);
            TabContentContainer.Children.Add(GeneralTabContent);

            // Customer screen tab
            CustomerScreenTabContent = new Grid
            {
                IsVisible = false,
                RowSpacing = 8,
                ColumnSpacing = 8
            };
            for (int i = 0; i < 8; i++)
                CustomerScreenTabContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < 4; i++)
                CustomerScreenTabContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            ShowCustomerScreenLabel = CreateLabel("Utilizar monitor de cliente:", 0, 0);
            CustomerScreenTabContent.Children.Add(ShowCustomerScreenLabel);

            ShowCustomerScreenSwitch = CreateSwitch(0, 1, OnShowCustomerScreenToggled);
            CustomerScreenTabContent.Children.Add(ShowCustomerScreenSwitch);

            CustomerScreenNumberLabel = CreateLabel("Monitor de cliente:", 1, 0);
            CustomerScreenNumberLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(CustomerScreenNumberLabel);

            CustomerScreenNumberPicker = CreatePicker(1, 1);
            CustomerScreenNumberPicker.IsVisible = false;
            CustomerScreenTabContent.Children.Add(CustomerScreenNumberPicker);

            CustomerScreenTemplateLabel = CreateLabel("Modelo:", 1, 2);
            CustomerScreenTemplateLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(CustomerScreenTemplateLabel);

            CustomerScreenTemplatePicker = CreatePicker(1, 3);
            CustomerScreenTemplatePicker.IsVisible = false;
            CustomerScreenTemplatePicker.Items.Add("1 Coluna do lado direito");
            CustomerScreenTemplatePicker.Items.Add("1 Coluna do lado esquerdo");
            CustomerScreenTemplatePicker.Items.Add("2 Colunas");
            CustomerScreenTabContent.Children.Add(CustomerScreenTemplatePicker);

            CustomerScreenLinesLabel = CreateLabel("Número de linhas por coluna:", 2, 0);
            CustomerScreenLinesLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(CustomerScreenLinesLabel);

            CustomerScreenLinesPicker = CreatePicker(2, 1);
            CustomerScreenLinesPicker.IsVisible = false;
            CustomerScreenTabContent.Children.Add(CustomerScreenLinesPicker);

            CustomerScreenEffectLabel = CreateLabel("Animação:", 2, 2);
            CustomerScreenEffectLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(CustomerScreenEffectLabel);

            CustomerScreenEffectPicker = CreatePicker(2, 3);
            CustomerScreenEffectPicker.IsVisible = false;
            CustomerScreenEffectPicker.Items.Add("Video");
            CustomerScreenEffectPicker.Items.Add("Slideshow");
            CustomerScreenTabContent.Children.Add(CustomerScreenEffectPicker);

            FontFamilyLabel = CreateLabel("Font:", 3, 0);
            FontFamilyLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(FontFamilyLabel);

            FontFamilyPicker = CreatePicker(3, 1);
            FontFamilyPicker.IsVisible = false;
            FontFamilyPicker.Items.Add("Arial");
            FontFamilyPicker.Items.Add("Verdana");
            FontFamilyPicker.Items.Add("Segoe UI");
            FontFamilyPicker.Items.Add("Consolas");
            FontFamilyPicker.Items.Add("Courier New");
            CustomerScreenTabContent.Children.Add(FontFamilyPicker);

            FontSizeLabel = CreateLabel("Font size:", 3, 2);
            FontSizeLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(FontSizeLabel);

            FontSizePicker = CreatePicker(3, 3);
            FontSizePicker.IsVisible = false;
            FontSizePicker.Items.Add("Auto");
            FontSizePicker.Items.Add("12");
            FontSizePicker.Items.Add("14");
            FontSizePicker.Items.Add("16");
            FontSizePicker.Items.Add("18");
            FontSizePicker.Items.Add("20");
            FontSizePicker.Items.Add("24");
            FontSizePicker.Items.Add("28");
            FontSizePicker.Items.Add("32");
            CustomerScreenTabContent.Children.Add(FontSizePicker);

            FontWeightLabel = CreateLabel("Negrito:", 4, 0);
            FontWeightLabel.IsVisible = false;
            CustomerScreenTabContent.Children.Add(FontWeightLabel);

            FontWeightPicker = CreatePicker(4, 1);
            FontWeightPicker.IsVisible = false;
            FontWeightPicker.Items.Add("Normal");
            FontWeightPicker.Items.Add("Bold");
            FontWeightPicker.Items.Add("Bolder");
            CustomerScreenTabContent.Children.Add(FontWeightPicker);

            var lineColorsGrid = new Grid
            {
                ColumnSpacing = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(lineColorsGrid, 5);
            Grid.SetColumn(lineColorsGrid, 0);
            Grid.SetColumnSpan(lineColorsGrid, 4);
            lineColorsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            lineColorsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            NormalLineColorButton = new Button
            {
                Text = "Cores linha normal",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40
            };
            Grid.SetColumn(NormalLineColorButton, 0);
            NormalLineColorButton.Clicked += OnNormalLineColorClicked;
            lineColorsGrid.Children.Add(NormalLineColorButton);

            SelectedLineColorButton = new Button
            {
                Text = "Cores linha selecionada",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40
            };
            Grid.SetColumn(SelectedLineColorButton, 1);
            SelectedLineColorButton.Clicked += OnSelectedLineColorClicked;
            lineColorsGrid.Children.Add(SelectedLineColorButton);

            CustomerScreenTabContent.Children.Add(lineColorsGrid);

            var customerActionsGrid = new Grid
            {
                ColumnSpacing = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(customerActionsGrid, 6);
            Grid.SetColumn(customerActionsGrid, 0);
            Grid.SetColumnSpan(customerActionsGrid, 4);
            customerActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            customerActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            customerActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var resetButton = new Button
            {
                Text = "Reset to Defaults",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40
            };
            Grid.SetColumn(resetButton, 0);
            resetButton.Clicked += OnResetToDefaultsClicked;
            customerActionsGrid.Children.Add(resetButton);

            var manageImagesButton = new Button
            {
                Text = "Manage Images",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40
            };
            Grid.SetColumn(manageImagesButton, 1);
            manageImagesButton.Clicked += OnManageImagesClicked;
            customerActionsGrid.Children.Add(manageImagesButton);

            var testButton = new Button
            {
                Text = "Test",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40
            };
            Grid.SetColumn(testButton, 2);
            testButton.Clicked += OnSettingsTestClicked;
            customerActionsGrid.Children.Add(testButton);

            CustomerScreenTabContent.Children.Add(customerActionsGrid);
            TabContentContainer.Children.Add(CustomerScreenTabContent);

            tabScrollView.Content = TabContentContainer;
            tabsGrid.Children.Add(tabScrollView);
            configPanel.Children.Add(tabsGrid);

            var configFooter = new Grid
            {
                Margin = new Thickness(10, 10, 10, 10)
            };
            Grid.SetRow(configFooter, 2);
            configFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            configFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            configFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            configFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            ExitButton = new Button
            {
                Text = "Sair da aplicação",
                BackgroundColor = Colors.Black,
                TextColor = Colors.White,
                HeightRequest = 32,
                WidthRequest = 150,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(ExitButton, 0);
            ExitButton.Clicked += OnExitAppClicked;
            configFooter.Children.Add(ExitButton);

            ForceRevalidationButton = new Button
            {
                Text = "Force System Revalidation",
                BackgroundColor = Colors.Black,
                TextColor = Colors.White,
                HeightRequest = 32,
                WidthRequest = 200,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(ForceRevalidationButton, 1);
            ForceRevalidationButton.Clicked += OnForceRevalidationClicked;
            configFooter.Children.Add(ForceRevalidationButton);

            CancelButton = new Button
            {
                Text = "Cancelar",
                BackgroundColor = lightButtonBackground,
                TextColor = Colors.Black,
                HeightRequest = 32,
                WidthRequest = 100,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetColumn(CancelButton, 3);
            CancelButton.Clicked += OnCancelClicked;
            configFooter.Children.Add(CancelButton);

            ApplyButton = new Button
            {
                Text = "Aplicar alterações",
                BackgroundColor = accentColor,
                TextColor = Colors.Black,
                HeightRequest = 32,
                WidthRequest = 150,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetColumn(ApplyButton, 2);
            ApplyButton.Clicked += OnApplyChangesClicked;
            configFooter.Children.Add(ApplyButton);

            configPanel.Children.Add(configFooter);
            ConfigOverlay.Children.Add(configPanel);
            rootGrid.Children.Add(ConfigOverlay);

            // Error overlay
            ErrorOverlay = new Grid
            {
                IsVisible = false,
                BackgroundColor = overlayBackground,
                ZIndex = 2000
            };
            Grid.SetRow(ErrorOverlay, 0);
            Grid.SetRowSpan(ErrorOverlay, 2);

            var errorPanel = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 600,
                BackgroundColor = panelBackground,
                Padding = new Thickness(5),
                RowSpacing = 10
            };
            errorPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            errorPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            errorPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var errorHeader = new Grid
            {
                BackgroundColor = Colors.White,
                Padding = new Thickness(10, 5)
            };
            Grid.SetRow(errorHeader, 0);
            ErrorTitleLabel = new Label
            {
                Text = "❌ Navigation Error",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Colors.Black,
                BackgroundColor = Colors.White
            };
            errorHeader.Children.Add(ErrorTitleLabel);
            errorPanel.Children.Add(errorHeader);

            var errorBody = new VerticalStackLayout
            {
                Padding = new Thickness(30, 20),
                Spacing = 15,
                BackgroundColor = panelBackground
            };
            Grid.SetRow(errorBody, 1);
            ErrorMessageLabel = new Label
            {
                Text = "Error message",
                FontSize = 14,
                TextColor = Colors.Black,
                LineBreakMode = LineBreakMode.WordWrap
            };
            errorBody.Children.Add(ErrorMessageLabel);
            ErrorUrlLabel = new Label
            {
                Text = "URL",
                FontSize = 12,
                TextColor = Colors.Black,
                LineBreakMode = LineBreakMode.WordWrap
            };
            errorBody.Children.Add(ErrorUrlLabel);
            errorPanel.Children.Add(errorBody);

            var errorFooter = new Grid
            {
                Margin = new Thickness(10, 10, 10, 10)
            };
            Grid.SetRow(errorFooter, 2);
            ErrorConfigButton = new Button
            {
                Text = "OK",
                BackgroundColor = accentColor,
                TextColor = Colors.Black,
                HeightRequest = 32,
                WidthRequest = 150,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End
            };
            ErrorConfigButton.Clicked += OnErrorConfigClicked;
            errorFooter.Children.Add(ErrorConfigButton);
            errorPanel.Children.Add(errorFooter);

            ErrorOverlay.Children.Add(errorPanel);
            rootGrid.Children.Add(ErrorOverlay);

            // PIN keypad overlay
            PinKeypadOverlay = new Grid
            {
                IsVisible = false,
                BackgroundColor = overlayBackground,
                ZIndex = 1000
            };
            Grid.SetRow(PinKeypadOverlay, 0);
            Grid.SetRowSpan(PinKeypadOverlay, 2);

            var pinPanel = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 250,
                BackgroundColor = panelBackground,
                Padding = new Thickness(15),
                RowSpacing = 12
            };
            for (int i = 0; i < 4; i++)
                pinPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            PinKeypadTitle = new Label
            {
                Text = "Enter PIN",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Colors.Black,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(PinKeypadTitle, 0);
            pinPanel.Children.Add(PinKeypadTitle);

            var pinDisplayBorder = new Border
            {
                BackgroundColor = Colors.White,
                Stroke = Brush.Black,
                StrokeThickness = 2,
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 0, 0, 15)
            };
            Grid.SetRow(pinDisplayBorder, 1);
            PinDisplay = new Label
            {
                Text = "●●●●",
                FontSize = 28,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Colors.Black,
                CharacterSpacing = 8
            };
            pinDisplayBorder.Content = PinDisplay;
            pinPanel.Children.Add(pinDisplayBorder);

            var keypadGrid = new Grid
            {
                RowSpacing = 8,
                ColumnSpacing = 8
            };
            Grid.SetRow(keypadGrid, 2);
            for (int i = 0; i < 4; i++)
                keypadGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            for (int i = 0; i < 3; i++)
                keypadGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            keypadGrid.Children.Add(CreateKeypadButton("1", 0, 0, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("2", 0, 1, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("3", 0, 2, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("4", 1, 0, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("5", 1, 1, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("6", 1, 2, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("7", 2, 0, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("8", 2, 1, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("9", 2, 2, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("⌫", 3, 0, Color.FromArgb("#FFE0E0"), OnPinKeypadBackspace));
            keypadGrid.Children.Add(CreateKeypadButton("0", 3, 1, Colors.White, OnPinKeypadNumber));
            keypadGrid.Children.Add(CreateKeypadButton("✓", 3, 2, accentColor, OnPinKeypadConfirm));
            pinPanel.Children.Add(keypadGrid);

            PinKeypadCancel = new Button
            {
                Text = "Cancel",
                BackgroundColor = lightButtonBackground,
                TextColor = Colors.Black,
                HeightRequest = 32,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(PinKeypadCancel, 3);
            PinKeypadCancel.Clicked += OnPinKeypadCancelClicked;
            pinPanel.Children.Add(PinKeypadCancel);

            PinKeypadOverlay.Children.Add(pinPanel);
            rootGrid.Children.Add(PinKeypadOverlay);

            // Image manager overlay
            ImageManagerOverlay = new Grid
            {
                IsVisible = false,
                BackgroundColor = dimBackground,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                InputTransparent = false
            };
            ImageManagerHost = new ContentView();
            var imageManagerFrame = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 1000,
                HeightRequest = 650,
                CornerRadius = 12f,
                Padding = new Thickness(0),
                HasShadow = true,
                BackgroundColor = Colors.White,
                Content = ImageManagerHost
            };
            ImageManagerOverlay.Children.Add(imageManagerFrame);
            rootGrid.Children.Add(ImageManagerOverlay);

            // Color picker overlay
            ColorPickerOverlay = new Grid
            {
                IsVisible = false,
                BackgroundColor = dimBackground
            };
            var colorPickerPanel = new Grid
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 800,
                HeightRequest = 600
            };
            ColorPickerHost = new ContentView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            colorPickerPanel.Children.Add(ColorPickerHost);
            ColorPickerOverlay.Children.Add(colorPickerPanel);
            rootGrid.Children.Add(ColorPickerOverlay);

            Content = rootGrid;
        }
    }
}
