/*
 * Shows the image files that FileManager reports as a grid of cards, each with a thumbnail, a
 * truncated file name and a delete button, and lets the user upload more images, delete one, or
 * delete them all. The list in _imageFiles is what LoadImages renders, and every path that changes
 * files reloads or clears that list, then calls LoadImages and UpdateButtonVisibility in that
 * order. Confirmations and result alerts go through the host's ConfirmDeleteHandler and
 * ShowAlertHandler when they are set, and fall back to the page's own DisplayAlert otherwise.
 * Before any delete, the affected cards drop their image sources on the main thread, then the code
 * waits 100 ms and calls FileManager.
 */
using QuabeFen.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
namespace QuabeFen
{
    public partial class ImageManagementPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor, and every localized string on the page is looked up with
        /// it, so a language change needs a new page instance.
        /// </summary>
        private readonly string _currentLanguage;
        /// <summary>
        /// Snapshot of the image paths; LoadImages builds the cards from it and HasImageFiles
        /// decides whether Remove All is shown. It is replaced after upload, single delete and each
        /// OnAppearing, and cleared after a successful remove-all.
        /// </summary>
        private List<string> _imageFiles;

        // Handlers supplied by the host so dialogs can be rendered inside the host window
        // instead of the page's own DisplayAlert.
        public Func<string, string, Task<bool>>? ConfirmDeleteHandler;
        /// <summary>
        /// Called with the title, message and button text, in the same order as DisplayAlert.
        /// </summary>
        public Func<string, string, string, Task>? ShowAlertHandler;

        // Raised when the page requests to be closed. The host can attach to this
        // to perform its own window close.
        public event EventHandler? RequestClose;

        /// <summary>
        /// Reads the "AppLanguage" setting, with "pt" when it is not set.
        /// </summary>
        public ImageManagementPage() : this(AppSettings.Get("AppLanguage", "pt"))
        {
        }

        public ImageManagementPage(string languageCode)
        {
            // Must run first, because ApplyLocalization and LoadImages write to named XAML
            // elements such as HeaderLabel and ImagesContainer.
            InitializeComponent();
            // A null code falls back to "pt", so _currentLanguage is never null for the lookups.
            _currentLanguage = languageCode ?? "pt";
            // ToList makes a fixed copy, so later count checks and loops do not enumerate
            // FileManager's result again.
            _imageFiles = FileManager.GetImageFiles().ToList();

            // The list must be filled before LoadImages runs. OnAppearing repeats the reload and
            // rebuild when the page is shown.
            ApplyLocalization();
            LoadImages();
            UpdateButtonVisibility();
        }

        private void ApplyLocalization()
        {
            // The same "ImageManagementTitle" text is used for both the page title and the header
            // label.
            Title = LocalizationHelper.GetText("ImageManagementTitle", _currentLanguage);
            HeaderLabel.Text = LocalizationHelper.GetText("ImageManagementTitle", _currentLanguage);
            UploadButton.Text = LocalizationHelper.GetText("UploadImages", _currentLanguage);
            RemoveAllButton.Text = LocalizationHelper.GetText("RemoveAllImages", _currentLanguage);
            CloseButton.Text = LocalizationHelper.GetText("Close", _currentLanguage);
        }

        private void LoadImages()
        {
            // The container is emptied first so that a refresh replaces the cards instead of
            // adding a second set.
            ImagesContainer.Children.Clear();

            // A null or empty list gives a single gray "no images" label and no cards.
            if (_imageFiles == null || _imageFiles.Count == 0)
            {
                var noImagesLabel = new Label
                {
                    Text = LocalizationHelper.GetText("NoImagesUploaded", _currentLanguage),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 18,
                    TextColor = Colors.Gray,
                    Margin = new Thickness(0, 50, 0, 0)
                };
                ImagesContainer.Children.Add(noImagesLabel);
                return;
            }

            // One card per path, in list order.
            foreach (var imageFile in _imageFiles)
            {
                var imageFrame = CreateImageFrame(imageFile);
                ImagesContainer.Children.Add(imageFrame);
            }
        }

        private void UpdateButtonVisibility()
        {
            // Remove All is hidden when there are no files. Call this after every change to
            // _imageFiles, or the button will not match the list.
            RemoveAllButton.IsVisible = HasImageFiles();
        }

        private bool HasImageFiles()
        {
            return _imageFiles != null && _imageFiles.Count > 0;
        }

        /// <summary>
        /// The card's BindingContext is set to the full path, and OnDeleteImageClicked uses it to
        /// find the card for a given file.
        /// </summary>
        private Border CreateImageFrame(string imageFilePath)
        {
            var fileName = System.IO.Path.GetFileName(imageFilePath);

            // Starts as a file-based source. If the file exists, its bytes are read into memory
            // and the image is fed from that array, so the Image does not read from the file
            // itself. Each call of the stream factory opens a new MemoryStream over the same
            // bytes.
            var imageSource = ImageSource.FromFile(imageFilePath);
            try
            {
                if (File.Exists(imageFilePath))
                {
                    var bytes = File.ReadAllBytes(imageFilePath);
                    imageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
                }
            }
            catch
            {
                // Any read error, such as a file that is locked or removed between the existence
                // check and the read, leaves the file-based source in place.
                imageSource = ImageSource.FromFile(imageFilePath);
            }

            // A fixed 150x150 box; AspectFit keeps the image's proportions inside it.
            var image = new Image
            {
                Source = imageSource,
                Aspect = Aspect.AspectFit,
                HeightRequest = 150,
                WidthRequest = 150
            };

            // Long names are cut to one line with a trailing ellipsis, which is why tapping the
            // label shows the full name.
            var fileNameLabel = new Label
            {
                Text = fileName,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                WidthRequest = 150,
                Margin = new Thickness(0, 4, 0, 0),
                TextColor = Colors.Black
            };

            // Tapping the filename shows it in full in an alert
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += async (s, e) =>
            {
                // This alert always uses the page's own DisplayAlert, not ShowAlertHandler.
                await MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(LocalizationHelper.GetText("ImageManagementTitle", _currentLanguage), fileName, LocalizationHelper.GetText("Ok", _currentLanguage)));
            };
            fileNameLabel.GestureRecognizers.Add(tapGesture);

            // The Clicked handler below uses the captured imageFilePath, not CommandParameter.
            var deleteButton = new Button
            {
                Text = LocalizationHelper.GetText("Delete", _currentLanguage),
                BackgroundColor = Colors.Red,
                TextColor = Colors.White,
                FontSize = 12,
                HeightRequest = 35,
                Margin = new Thickness(5, 0),
                CommandParameter = imageFilePath
            };

            deleteButton.Clicked += async (s, e) =>
            {
                // ConfigureAwait(false) is harmless here because nothing follows in the lambda,
                // and OnDeleteImageClicked wraps its UI work in MainThread calls.
                await OnDeleteButtonClickedAsync(s as Button, imageFilePath, fileName).ConfigureAwait(false);
            };

            var imageLayout = new VerticalStackLayout
            {
                Spacing = 5,
                Padding = 5,
                Children = { image, fileNameLabel, deleteButton }
            };

            // The fixed 170x240 size gives uniform cards. BindingContext holds the path used for
            // lookup during deletion.
            var frame = new Border
            {
                Content = imageLayout,
                Stroke = Colors.LightGray,
                StrokeThickness = 1,
                BackgroundColor = Colors.White,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Padding = 5,
                Margin = 5,
                Shadow = new Shadow
                {
                    Brush = Colors.Black,
                    Opacity = 0.2f,
                    Radius = 10,
                    Offset = new Point(0, 2)
                },
                WidthRequest = 170,
                HeightRequest = 240,
                BindingContext = imageFilePath
            };

            return frame;
        }

        /// <summary>
        /// Steps in order: ask for confirmation, release the matching card's image, wait, delete
        /// through FileManager, report the result, and reload the list only on success. Any
        /// exception outside the inner try blocks is logged and shown as an error alert.
        /// </summary>
        private async Task OnDeleteImageClicked(string imageFilePath, string fileName)
        {
            try
            {
                // Confirm by using the host-provided handler when available so the
                // host can present the popup inside its own window.
                bool confirm;
                // The host handler gets the full path and the bare file name, and its bool answer
                // is treated like the dialog's Delete/Cancel result.
                if (ConfirmDeleteHandler != null)
                {
                    try
                    {
                        // ConfigureAwait(true) resumes on the captured context, so the later steps
                        // start where the click handler ran.
                        confirm = await ConfirmDeleteHandler(imageFilePath, fileName).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        // If the handler fails, fall back to the in-page alert.
                        Logger.Warning($"ConfirmDeleteHandler threw: {ex.Message}. Falling back to in-page dialog.");
                        // The same localized dialog as the no-handler branch. The "DeleteImage"
                        // text is used as a format string with the file name as argument {0}.
                        confirm = await MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(
                            LocalizationHelper.GetText("ConfirmDelete", _currentLanguage),
                            string.Format(LocalizationHelper.GetText("DeleteImage", _currentLanguage), fileName),
                            LocalizationHelper.GetText("Delete", _currentLanguage),
                            LocalizationHelper.GetText("Cancel", _currentLanguage)));
                    }
                }
                else
                {
                    confirm = await MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(
                        LocalizationHelper.GetText("ConfirmDelete", _currentLanguage),
                        string.Format(LocalizationHelper.GetText("DeleteImage", _currentLanguage), fileName),
                        LocalizationHelper.GetText("Delete", _currentLanguage),
                        LocalizationHelper.GetText("Cancel", _currentLanguage)));
                }

                // Cancel leaves the files and the cards unchanged.
                if (!confirm)
                    return;

                // Release any image source before file removal to avoid file locks
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        // The loop runs over a copy of the children. Only the first card whose
                        // BindingContext string equals the path is touched, then the loop stops.
                        foreach (var child in ImagesContainer.Children.ToList())
                        {
                            if (child is Border frame && frame.BindingContext is string bc && bc == imageFilePath)
                            {
                                if (frame.Content is VerticalStackLayout vsl)
                                {
                                    // Only the first Image in the card is cleared. Setting Source
                                    // to null drops its reference to the source before the file is
                                    // removed.
                                    var img = vsl.Children.OfType<Image>().FirstOrDefault();
                                    if (img != null) img.Source = null;
                                }
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"Failed to clear image source before delete: {ex.Message}");
                    }
                });

                // Small wait to allow the UI to detach the file (helps with locks)
                await Task.Delay(100);

                // A null message becomes empty, so the alert always gets a string.
                var (success, message) = await FileManager.DeleteCustomImageAsync(imageFilePath);
                message ??= string.Empty;

                // The result is shown before the cards are refreshed. If the alert itself fails,
                // that is logged and the refresh still runs.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        if (ShowAlertHandler != null)
                        {
                            // Show result inside the host popup path as well
                            await ShowAlertHandler(success ? LocalizationHelper.GetText("Success", _currentLanguage) : LocalizationHelper.GetText("Error", _currentLanguage), message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        }
                        else
                        {
                            await DisplayAlert(success ? LocalizationHelper.GetText("Success", _currentLanguage) : LocalizationHelper.GetText("Error", _currentLanguage), message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"Failed to show delete result: {ex.Message}");
                    }
                });

                // Refresh UI if deletion succeeded
                if (success)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        try
                        {
                            // The list is read again from FileManager instead of removing one
                            // entry, so the cards match what FileManager now reports.
                            _imageFiles = FileManager.GetImageFiles().ToList();
                            LoadImages();
                            UpdateButtonVisibility();
                            Logger.Info($"UI refreshed after deleting: {fileName}");
                        }
                        catch (Exception refreshEx)
                        {
                            Logger.Error($"Failed to refresh UI after delete: {refreshEx.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Reached for failures in confirmation without a handler, in the delay, or in
                // DeleteCustomImageAsync. Failures while showing this error are ignored.
                Logger.Error($"OnDeleteImageClicked failed: {ex.Message}", ex);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        if (ShowAlertHandler != null)
                            await ShowAlertHandler(LocalizationHelper.GetText("Error", _currentLanguage), ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        else
                            await DisplayAlert(LocalizationHelper.GetText("Error", _currentLanguage), ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage));
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// A second safety net around OnDeleteImageClicked. Anything that escapes it is logged and
        /// shown with the page's own DisplayAlert.
        /// </summary>
        private async Task OnDeleteButtonClickedAsync(Button? sourceButton, string imageFilePath, string fileName)
        {
            try
            {
                await OnDeleteImageClicked(imageFilePath, fileName);
            }
            catch (Exception ex)
            {
                Logger.Error($"OnDeleteButtonClickedAsync failed: {ex.Message}", ex);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try { await DisplayAlert(LocalizationHelper.GetText("Error", _currentLanguage), ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage)); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Async void event handler, so every exception is caught here. Nothing outside can await
        /// it or observe its failures.
        /// </summary>
        private async void OnUploadClicked(object sender, EventArgs e)
        {
            // Declared before the try so the catch block can close the popup if the upload fails.
            LoadingPopup? loadingPopup = null;

            try
            {
                var results = await FilePicker.Default.PickMultipleAsync(new PickOptions
                {
                    PickerTitle = LocalizationHelper.GetText("SelectImageFiles", _currentLanguage),
                    FileTypes = FilePickerFileType.Images
                });

                // A cancelled picker, or one with no files, returns before any popup is shown.
                if (results == null || !results.Any())
                    return;

                // Mostrar popup de carregamento no MainThread
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // The loading popup is created and pushed as a modal on the main thread. It
                    // stays open until the upload call returns.
                    loadingPopup = new LoadingPopup(LocalizationHelper.GetText("UploadingImages", _currentLanguage));
                    await Navigation.PushModalAsync(loadingPopup);
                });

                // Each picked file is passed by FullPath. The returned count is only logged.
                var (success, count, message) = await FileManager.UploadCustomImagesAsync(results.Select(r => r.FullPath));
                message ??= string.Empty;

                // Show result and refresh UI on the main thread
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        // Close loading popup if it's still open
                        if (loadingPopup != null)
                        {
                            // The popup is closed before the alert is shown. Setting the variable
                            // to null keeps the outer catch from popping a second modal.
                            await Navigation.PopModalAsync();
                            loadingPopup = null;
                        }

                        // Show success or error message
                        if (ShowAlertHandler != null)
                        {
                            await ShowAlertHandler(success ? LocalizationHelper.GetText("Success", _currentLanguage) : LocalizationHelper.GetText("Error", _currentLanguage), message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        }
                        else
                        {
                            await DisplayAlert(success ? LocalizationHelper.GetText("Success", _currentLanguage) : LocalizationHelper.GetText("Error", _currentLanguage), message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        }

                        Logger.Info($"Upload result shown - success: {success}, count: {count}, message: {message}");

                        // Reload images only after a successful upload
                        if (success)
                        {
                            Logger.Info("Refreshing UI after successful upload");
                            // Reloaded from FileManager only on success, so a failed upload leaves
                            // the current cards as they are.
                            _imageFiles = FileManager.GetImageFiles().ToList();
                            LoadImages();
                            UpdateButtonVisibility();
                        }
                    }
                    catch (Exception alertEx)
                    {
                        Logger.Error($"Failed to show upload result: {alertEx.Message}", alertEx);
                    }
                });
            }
            catch (Exception ex)
            {
                // Closes the popup if it is still tracked, then reports the error through the host
                // handler or DisplayAlert. Each step has its own try, so a failed pop does not
                // stop the alert.
                Logger.Error($"OnUploadClicked failed: {ex.Message}", ex);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        if (loadingPopup != null)
                        {
                            // PopModalAsync removes whichever modal is on top of the stack.
                            await Navigation.PopModalAsync();
                        }
                    }
                    catch { }

                    try
                    {
                        if (ShowAlertHandler != null)
                            await ShowAlertHandler(LocalizationHelper.GetText("Error", _currentLanguage), ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        else
                            await DisplayAlert(LocalizationHelper.GetText("Error", _currentLanguage), ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage));
                    }
                    catch (Exception alertEx)
                    {
                        Logger.Error($"Failed to show upload error alert: {alertEx.Message}");
                    }
                });
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // Runs every time the page appears, so files changed elsewhere show up. A failure
                // is only logged, and the cards already shown stay in place.
                _imageFiles = FileManager.GetImageFiles().ToList();
                LoadImages();
                UpdateButtonVisibility();
            }
            catch (Exception ex)
            {
                Logger.Error($"ImageManagementPage.OnAppearing error: {ex.Message}");
            }
        }

        private async void OnRemoveAllClicked(object sender, EventArgs e)
        {
            // With files /x/a.png and /x/b.png, the handler receives "/x/a.png, /x/b.png" and
            // "a.png, b.png". Without a handler, a generic localized question is shown instead,
            // without file names.
            try
            {
                // When only the Content is hosted, this page's own DisplayAlert can't show, so the
                // question goes through the host's handler as the single delete's does, naming every image.
                var confirm = ConfirmDeleteHandler != null
                    ? await ConfirmDeleteHandler(string.Join(", ", _imageFiles), string.Join(", ", _imageFiles.Select(System.IO.Path.GetFileName)))
                    : await MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(
                    LocalizationHelper.GetText("ConfirmDeleteAllImages", _currentLanguage),
                    LocalizationHelper.GetText("ConfirmDeleteAllImagesMessage", _currentLanguage),
                    LocalizationHelper.GetText("Ok", _currentLanguage),
                    LocalizationHelper.GetText("Cancel", _currentLanguage)));

                // Cancel leaves all files and cards unchanged.
                if (!confirm)
                    return;

                // Release image sources and wait briefly to avoid file locks
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        // Unlike single delete, every card's image is cleared, with no match on
                        // the path.
                        foreach (var child in ImagesContainer.Children.ToList())
                        {
                            if (child is Border frame)
                            {
                                if (frame.Content is VerticalStackLayout vsl)
                                {
                                    var img = vsl.Children.OfType<Image>().FirstOrDefault();
                                    if (img != null) img.Source = null;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Logger.Warning($"Failed to clear image sources before delete all: {ex.Message}"); }
                });

                // The same 100 ms pause as single delete, between releasing the images and
                // deleting the files.
                await Task.Delay(100);

                // Deletion is delegated to FileManager without passing _imageFiles.
                var (success, message) = await FileManager.DeleteAllCustomImagesAsync();
                message ??= string.Empty;

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        if (ShowAlertHandler != null)
                        {
                            await ShowAlertHandler(success ? LocalizationHelper.GetText("Success", _currentLanguage) : LocalizationHelper.GetText("Error", _currentLanguage), message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        }
                        else
                        {
                            await DisplayAlert(success ? LocalizationHelper.GetText("Success", _currentLanguage) : LocalizationHelper.GetText("Error", _currentLanguage), message, LocalizationHelper.GetText("Ok", _currentLanguage));
                        }
                        if (success)
                        {
                            // The list is cleared locally instead of being read again, so
                            // LoadImages shows the "no images" label and Remove All is hidden.
                            _imageFiles.Clear();
                            LoadImages();
                            UpdateButtonVisibility();
                        }
                    }
                    catch (Exception uiEx)
                    {
                        Logger.Error($"Failed to show remove all result: {uiEx.Message}", uiEx);
                    }
                });
            }
            catch (Exception ex)
            {
                // This error path always uses the page's own DisplayAlert, even when
                // ShowAlertHandler is set.
                Logger.Error($"OnRemoveAllClicked failed: {ex.Message}", ex);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try { await DisplayAlert(LocalizationHelper.GetText("Error", _currentLanguage), ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage)); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Closing tries three steps in order: notify the host, close the WinUI native window, and
        /// pop the page if it is modal.
        /// </summary>
        private async void OnCloseClicked(object sender, EventArgs e)
        {
            // Notify host that we want to close, allowing it to perform its own
            // window cleanup.
            try
            {
                // Raised first, so subscribers run before the window closes. A subscriber that
                // throws is logged, and closing continues.
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception evex)
            {
                Logger.Warning($"ImageManagementPage RequestClose raise failed: {evex.Message}");
            }

            // Then try to close the native window if available.
            try
            {
                var win = this.Window;
                // The platform view is a Microsoft.UI.Xaml.Window only when the page is hosted in
                // a WinUI window; in any other case it is null and the code goes on to the modal
                // fallback.
                var nativeWin = win?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (nativeWin != null)
                {
                    nativeWin.Close();
                    // After closing the native window the method returns, so no modal pop is
                    // tried.
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"ImageManagementPage close via native window failed: {ex.Message}");
            }

            // Final fallback: pop the modal if present.
            try
            {
                // Pops only when this page is in the modal stack, and failures are ignored.
                // PopModalAsync removes the top modal, which may not be this page.
                if (Navigation?.ModalStack?.Contains(this) == true)
                    await Navigation.PopModalAsync();
            }
            catch { }
        }
    }
}
