/*
 * Builds the main page's startup path: it cleans old logs, loads the XAML UI, makes sure the
 * settings INI exists, records whether this is the first run, and applies the fullscreen and
 * language settings. It then queues work on the UI thread that either skips system validation when
 * StartupValidator reports an earlier pass, or runs validation and writes its progress live into
 * LoadingSubtitleLabel. LoadInitialUrl runs only when _isValidationComplete is true. Failures and
 * warnings stay on the loading view. A pass is saved for later startups, and a missing LastUrl
 * opens the config overlay instead.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Text.Json;
using QuabeFen.Services;
using Keys = Microsoft.UI.Xaml.Input.KeyEventHandler;

namespace QuabeFen
{
    public partial class MainPage : ContentPage
    {
        private DateTime _lastObserverMessageUtc = DateTime.MinValue;
        private bool _isFirstRun = false;
        private bool _originalXmlPrintersValue;
        private bool _isUserNavigation = false;
        private CancellationTokenSource _navigationTimeoutCts;
        /// <summary>
        /// Set to true only by the cached-pass branch in the constructor or after validation
        /// succeeds in CheckForRuntimeFailure; the constructor checks it to decide whether to call
        /// LoadInitialUrl.
        /// </summary>
        private bool _isValidationComplete = false;
        private bool _hasShownWebView = false;
        private ErrorButtonMode _currentErrorButtonMode = ErrorButtonMode.None;
        private bool _windowEventsHooked = false;

        private string _enteredPin = "";
        private bool _isPinEntryForConfig = false;
        private Microsoft.UI.Xaml.Input.KeyEventHandler _keyDownHandler;

        private bool _hasHardwareKeyboard = true;

        // Color picker embedded view
        private ColorPickerView _embeddedColorPickerView;

        // Embedded Image Manager
        private ImageManagementPage _embeddedImageManagerPage;

        public MainPage()
        {
            try
            {
                Logger.CleanupOldLogs();
                Logger.Info("MainPage initializing");

                // InitializeComponent must run before anything below touches named controls such
                // as LoadingSubtitleLabel, LanguagePicker or MainWebView.
                InitializeComponent();

                // Garantir que arquivo INI existe desde início
                AppSettings.CreateDefaultIniFile();

                // Verificar se é primeira execução
                _isFirstRun = IsFirstRun();

                Logger.Info($"DEBUGGING: _isFirstRun = {_isFirstRun}");

                // The subtitle starts hidden after the first run, but CheckForRuntimeFailure shows
                // it again whenever full validation runs.
                LoadingSubtitleLabel.IsVisible = _isFirstRun;

                // Aplicar configurações
                LoadAndApplyFullscreenSetting();
                LoadAndApplyLanguageSetting();

                // Inicializar WebView
                InitializeWebView();

                // Verificar se já passou na validação anteriormente
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // The try/catch around the constructor only covers the synchronous setup; this
                    // queued lambda runs after the constructor returns, so exceptions thrown from
                    // here are not caught by it.
                    await Task.Delay(100);

                    // Se já passou na validação, pular verificação completa
                    if (StartupValidator.HasPassedValidation())
                    {
                        Logger.Info("MainPage - System already validated, skipping validation checks");
                        // Only the two labels are hidden here; LoadingView itself stays as it is,
                        // and LoadInitialUrl takes over from this point.
                        _isValidationComplete = true;

                        // Esconder loading imediatamente
                        if (LoadingLabel != null) LoadingLabel.IsVisible = false;
                        if (LoadingSubtitleLabel != null) LoadingSubtitleLabel.IsVisible = false;

                        await LoadInitialUrl();
                    }
                    else
                    {
                        // Primeira execução ou cache inválido - fazer validação completa
                        Logger.Info("MainPage - Running system validation");
                        // CheckForRuntimeFailure sets _isValidationComplete before it checks
                        // LastUrl, so a run with no URL configured still reaches LoadInitialUrl
                        // below, after the config overlay has been queued.
                        await CheckForRuntimeFailure();

                        // Só carrega URL se validação passou
                        if (_isValidationComplete)
                        {
                            await LoadInitialUrl();
                        }
                    }
                });

                Logger.Info("MainPage initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Error("Error initializing MainPage", ex);
                // The title and message use the saved AppLanguage, falling back to "pt", and the
                // exception text is passed as the detail.
                ShowErrorWithOK(
                    LocalizationHelper.GetText("ErrorTitle", AppSettings.Get("AppLanguage", "pt")),
                    LocalizationHelper.GetText("InitializationError", AppSettings.Get("AppLanguage", "pt")),
                    ex.Message
                );
            }
        }

        /// <summary>
        /// Sets HasBeenRun to true as soon as it sees it missing or false, so only the first call
        /// on a fresh install returns true. Each later call, in this run or the next, returns
        /// false.
        /// </summary>
        private bool IsFirstRun()
        {
            bool hasBeenRun = AppSettings.Get("HasBeenRun", false);

            if (!hasBeenRun)
            {
                AppSettings.Set("HasBeenRun", true);
                Logger.Info("First run detected");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only logs whether MainWebView exists; visibility is not changed here, so the web view
        /// stays hidden until ShowWebViewContent or the no-URL branch shows it.
        /// </summary>
        private void InitializeWebView()
        {
            try
            {
                Logger.Info($"InitializeWebView called with _isFirstRun = {_isFirstRun}");

                if (MainWebView != null)
                {
                    Logger.Info("WebView found and ready for initialization");

                    // NÃO ativar WebView aqui - só depois do Observer confirmar!
                    // WebView permanece invisível até receber mensagem do Observer
                }
                else
                {
                    Logger.Warning("MainWebView is null during initialization");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("WebView initialization error", ex);
            }
        }

        /// <summary>
        /// Fades LoadingView from its current opacity to 0 over 500 ms, hides it, then fades
        /// MainWebView in from 0 to 1 over another 500 ms, for about one second in total.
        /// </summary>
        private async Task ShowWebViewContent()
        {
            try
            {
                // UI thread the safe animation
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Fade transition: LoadingView → WebView
                    if (LoadingView != null)
                    {
                        await LoadingView.FadeTo(0, 500);
                        LoadingView.IsVisible = false;
                    }

                    if (MainWebView != null)
                    {
                        // Opacity is set to 0 before IsVisible so the view does not appear at full
                        // opacity for a frame before the fade starts.
                        MainWebView.Opacity = 0;
                        MainWebView.IsVisible = true;
                        await MainWebView.FadeTo(1, 500);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("ShowWebViewContent - Error during fade transition", ex);

                // Force show directly
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (LoadingView != null) LoadingView.IsVisible = false;
                    if (MainWebView != null)
                    {
                        MainWebView.IsVisible = true;
                        MainWebView.Opacity = 1;
                    }
                });
            }
        }


        /// <summary>
        /// Runs full validation, streams its progress into the subtitle label, and stops on errors
        /// with the error list on screen. On success it shows any warnings, saves the pass, and
        /// sets _isValidationComplete.
        /// </summary>
        private async Task CheckForRuntimeFailure()
        {
            try
            {
                Logger.Info("=== CheckForRuntimeFailure - STARTING ===");
                string currentLanguage = AppSettings.Get("AppLanguage", "pt");

                // PRIMEIRO: Esperar UI carregar e fazer UI ficar visível
                if (LoadingView != null && !LoadingView.IsVisible)
                {
                    LoadingView.IsVisible = true;
                    LoadingView.Opacity = 1.0;
                    Logger.Info("LoadingView made visible");
                }

                // Configurar textos ANTES da validação para usar localização
                if (LoadingLabel != null)
                {
                    LoadingLabel.Text = LocalizationHelper.GetText("CheckingSystem", currentLanguage);
                    Logger.Info("LoadingLabel text set to: " + LoadingLabel.Text);
                }

                if (LoadingSubtitleLabel != null)
                {
                    // After this, the text is never empty or "...", so each following progress
                    // message is appended on a new line rather than replacing the text.
                    LoadingSubtitleLabel.Text += "\n";
                    LoadingSubtitleLabel.IsVisible = true; // Mostrar log no topo
                    Logger.Info("LoadingSubtitleLabel text set to: " + LoadingSubtitleLabel.Text);
                }
                await Task.Delay(500); // Dar tempo para UI estabilizar

                // SEGUNDO: Fazer a validação COM CALLBACK PARA PROGRESSO
                Logger.Info("Starting validation with progress callback");
                // The callback awaits the UI update, including a 300 ms pause, so its task
                // finishes only after the line is on screen.
                var validationResult = await StartupValidator.ValidateSystemRequirements(
                    currentLanguage,
                    async (progressMessage) =>
                    {
                        Logger.Info($"=== VALIDATION PROGRESS: {progressMessage} ===");

                        // Atualizar UI em tempo real na Main UI thread - aguardar para que o UI atualize ANTES de continuar
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (LoadingSubtitleLabel != null)
                            {
                                // A message prefixed with UPDATE_LAST: replaces the last line
                                // instead of adding one; for example "A\nChecking" with
                                // "UPDATE_LAST:Checking OK" becomes "A\nChecking OK".
                                if (progressMessage.StartsWith("UPDATE_LAST:"))
                                {
                                    string updateText = progressMessage.Substring("UPDATE_LAST:".Length);
                                    var lines = LoadingSubtitleLabel.Text.Split('\n').ToList();
                                    // Split on a non-null string returns at least one element, so
                                    // this holds whenever the label has text.
                                    if (lines.Count > 0)
                                    {
                                        lines[lines.Count - 1] = updateText;
                                        LoadingSubtitleLabel.Text = string.Join("\n", lines);
                                    }
                                }
                                else
                                {
                                    // Adicionar progresso à área de detalhes na área designada
                                    if (string.IsNullOrEmpty(LoadingSubtitleLabel.Text) || LoadingSubtitleLabel.Text == "...")
                                    {
                                        LoadingSubtitleLabel.Text = progressMessage;
                                    }
                                    else
                                    {
                                        LoadingSubtitleLabel.Text += "\n" + progressMessage;
                                    }
                                }

                                LoadingSubtitleLabel.IsVisible = true; // Mostrar log no topo
                                Logger.Info("UI updated with: " + progressMessage);

                                // Pequeno delay para garantir que a UI renderiza antes do próximo callback
                                await Task.Delay(300);
                            }
                        });
                    });

                Logger.Info($"Validation completed - IsValid: {validationResult.IsValid}, Errors: {validationResult.Errors.Count}, Warnings: {validationResult.Warnings.Count}");

                if (!validationResult.IsValid)
                {
                    Logger.Error("=== VALIDATION FAILED ===");
                    // Builds the failure text: the localized heading, a blank line, each error as
                    // a bullet followed by a blank line, then the localized hint to resolve the
                    // issues.
                    var errorMessage = new System.Text.StringBuilder();
                    errorMessage.AppendLine(LocalizationHelper.GetText("ValidationFailed", currentLanguage));
                    errorMessage.AppendLine();

                    foreach (var error in validationResult.Errors)
                    {
                        errorMessage.AppendLine($"• {error}");
                        errorMessage.AppendLine();
                        Logger.Error("Validation error: " + error);
                    }
                    errorMessage.AppendLine(LocalizationHelper.GetText("ResolveIssues", currentLanguage));

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (LoadingLabel != null)
                        {
                            LoadingLabel.Text = LocalizationHelper.GetText("ValidationTitle", currentLanguage);
                        }

                        if (LoadingSubtitleLabel != null)
                        {
                            LoadingSubtitleLabel.Text = errorMessage.ToString();
                            LoadingSubtitleLabel.IsVisible = true; // Mostrar erro na área de log
                        }

                        // Mostrar botão de instalação manual se WebView2 falhou
                        if (ManualInstallButton != null)
                        {
                            // The manual install button is shown only when at least one error text
                            // contains "WebView2"; other failures leave it hidden.
                            if (validationResult.Errors.Any(e => e.Contains("WebView2")))
                            {
                                ManualInstallButton.Text = LocalizationHelper.GetText("DownloadButton", currentLanguage);
                                ManualInstallButton.IsVisible = true;
                            }
                        }
                    });

                    // Returning here leaves _isValidationComplete false, so the constructor does
                    // not load the URL and no validation pass is saved.
                    return; // Stop on critical errors
                }

                // Show warnings if any
                if (validationResult.Warnings.Count > 0)
                {
                    Logger.Warning($"=== VALIDATION completed with {validationResult.Warnings.Count} warnings ===");
                    // This update is queued without awaiting, so the 2000 ms pause below starts at
                    // once and covers both rendering and reading the warnings.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (LoadingSubtitleLabel != null)
                        {
                            LoadingSubtitleLabel.Text += "\n";

                            foreach (var warning in validationResult.Warnings)
                            {
                                LoadingSubtitleLabel.Text += $"\n⚠️ {warning}";
                                Logger.Warning("Validation warning: " + warning);
                            }
                            LoadingSubtitleLabel.IsVisible = true; // Mostrar warnings na área de log
                        }
                    });
                    await Task.Delay(2000); // Let user see warnings
                }

                Logger.Info("=== VALIDATION PASSED ===");

                // Add validation passed message to the log
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (LoadingSubtitleLabel != null)
                    {
                        LoadingSubtitleLabel.Text += $"\n✓ {LocalizationHelper.GetText("ValidationPassed", currentLanguage)}";
                        LoadingSubtitleLabel.IsVisible = true;
                    }
                });

                await Task.Delay(500); // Brief pause to show success message

                _isValidationComplete = true;

                // Marcar validação como concluída para próximos startups
                // Quando a validação passar, salvar o sucesso
                StartupValidator.SaveValidationSuccess();

                // Check if URL exists
                string url = AppSettings.Get("LastUrl", "").Trim();
                // Trimming means a LastUrl of only spaces counts as missing and opens the config
                // screen.
                if (string.IsNullOrEmpty(url))
                {
                    Logger.Info("No URL configured - opening config screen");
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Garantir que LoadingView está invisível
                        if (LoadingView != null) LoadingView.IsVisible = false;
                        if (ConfigOverlay != null)
                        {
                            ConfigOverlay.IsVisible = true;
                            // LoadSettingsIntoUI fills the overlay's controls from the stored
                            // settings once the overlay is visible.
                            LoadSettingsIntoUI();
                        }
                        if (MainWebView != null)
                        {
                            MainWebView.IsVisible = true;
                            MainWebView.Opacity = 1;
                        }
                    });
                    return; // Don't continue to load URL
                }

                Logger.Info("=== CheckForRuntimeFailure - COMPLETED ===");
            }
            catch (Exception ex)
            {
                // If the exception arises before _isValidationComplete is set, the constructor
                // skips LoadInitialUrl and only this English error text is shown.
                Logger.Error("CheckForRuntimeFailure - Exception occurred", ex);

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (LoadingLabel != null)
                    {
                        LoadingLabel.Text = "Validation Error";
                    }

                    if (LoadingSubtitleLabel != null)
                    {
                        LoadingSubtitleLabel.Text = $"An unexpected error occurred:\n{ex.Message}";
                        LoadingSubtitleLabel.IsVisible = true;
                    }
                });
            }
        }

        /// <summary>
        /// An async void event handler, so its failures are handled here: the download page opens
        /// in the system's preferred browser, and if that throws, LoadingLabel shows localized
        /// fallback text.
        /// </summary>
        private async void OnManualInstallClicked(object sender, EventArgs e)
        {
            try
            {
                // Open WebView2 download page in default browser
                var url = new Uri("https://developer.microsoft.com/en-us/Microsoft-edge/webview2/?form=MA13LH#download");
                await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(url, Microsoft.Maui.ApplicationModel.BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open manual download link", ex);
                // Fallback: just update the message
                string currentLanguage = AppSettings.Get("AppLanguage", "pt");
                LoadingLabel.Text = LocalizationHelper.GetText("ManualDownloadFallback", currentLanguage);
            }
        }

        /// <summary>
        /// Clears the cached validation pass so that the next startup takes the full-validation
        /// branch in the constructor. It also shows a localized notice with an empty detail through
        /// ShowErrorWithOK.
        /// </summary>
        private void OnForceRevalidationClicked(object sender, EventArgs e)
        {
            try
            {
                string currentLanguage = AppSettings.Get("AppLanguage", "pt");

                // Clear validation cache to force revalidation on next startup
                StartupValidator.ClearValidationCache();

                ShowErrorWithOK(
                    LocalizationHelper.GetText("RevalidationTitle", currentLanguage),
                    LocalizationHelper.GetText("RevalidationMessage", currentLanguage),
                    ""
                );

                Logger.Info("User forced validation cache clear");
            }
            catch (Exception ex)
            {
                Logger.Error("OnForceRevalidationClicked failed", ex);
            }
        }

        /// <summary>
        /// Returns a PNG image as an inline data URI string, so it can be used as an image source
        /// without a separate file.
        /// </summary>
        private string GetLogoAsBase64()
        {
            return "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAMAAAADACAYAAABS3GwH...";
        }

        private void LoadAndApplyFullscreenSetting()
        {
            try
            {
                // A missing IsFullscreen key defaults to fullscreen. A stored false does nothing
                // here and leaves the window in its current mode.
                bool isFullscreen = AppSettings.Get("IsFullscreen", true);
                Logger.Info($"Loading fullscreen setting: {isFullscreen}");

                if (isFullscreen)
                {
                    SetWindowFullscreen(true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading fullscreen setting", ex);
            }
        }

        private void LoadAndApplyLanguageSetting()
        {
            try
            {
                string currentLanguage = AppSettings.Get("AppLanguage", "pt");
                Logger.Info($"Loading language setting: {currentLanguage}");

                // Update picker
                int languageIndex = currentLanguage switch
                {
                    "pt" => 0,
                    "en" => 1,
                    "es" => 2,
                    _ => 0
                };

                if (LanguagePicker != null)
                {
                    LanguagePicker.SelectedIndex = languageIndex;
                }

                // Apply language immediately
                ApplyLanguageToControls(currentLanguage);
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading language setting", ex);
            }
        }
    }
}
