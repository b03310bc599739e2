/*
 * Edits a text color and a background color together, each mirrored by four 0–255 sliders (red,
 * green, blue, alpha), their number labels and a hex entry, with a live preview. Slider moves,
 * typed hex and quick-color buttons all end by setting _textColor or _backgroundColor, then
 * refreshing the labels, hex text and preview. The _isUpdating flag is raised while code writes
 * sliders or entries, so the change handlers those writes fire return early. Apply and Cancel both
 * raise RequestClose; Cancel first restores the starting colors, so a host reading
 * GetSelectedColors afterwards gets the right pair.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace QuabeFen;

/// <summary>
/// Reusable color picker component that can be embedded in other views as a panel.
/// Configurable to edit TEXT color or BACKGROUND color.
/// </summary>
public partial class ColorPickerView : ContentView
{
    /// <summary>
    /// Only picks the header title and is handed back unchanged by GetSelectedColors.
    /// </summary>
    private readonly ColorPickerView.LineType _lineType;
    private Color _textColor;
    private Color _backgroundColor;
    /// <summary>
    /// The starting colors are kept so Cancel can put both fields back.
    /// </summary>
    private readonly Color _originalTextColor;
    private readonly Color _originalBackgroundColor;
    /// <summary>
    /// While true, slider and hex change handlers return at once. Without it, SetTextColor setting
    /// the red slider would fire OnTextSliderChanged, which would rebuild the color from the new
    /// red plus the old green, blue and alpha.
    /// </summary>
    private bool _isUpdating = false;
    /// <summary>
    /// Replaced in the constructor by the stored "AppLanguage" setting, with "pt" when none is
    /// stored.
    /// </summary>
    private string _currentLanguage = "pt";

    // Track last focused hex entry for quick color application
    private Entry? _lastFocusedHexEntry = null;

    /// <summary>
    /// Carries no result; the host tells Apply from Cancel only by what GetSelectedColors returns
    /// after the event.
    /// </summary>
    public event EventHandler? RequestClose;

    public ColorPickerView(Color initialTextColor, Color initialBackgroundColor, LineType lineType)
    {
        _lineType = lineType;
        _textColor = initialTextColor;
        _backgroundColor = initialBackgroundColor;
        _originalTextColor = initialTextColor;
        _originalBackgroundColor = initialBackgroundColor;

        // Must run before any named control such as HeaderLabel or the sliders is touched below.
        InitializeComponent();
        _currentLanguage = AppSettings.Get("AppLanguage", "pt");
        
        ApplyTitle();
        ApplyLocalization();

        // Remember which hex entry received focus last
        TextHexEntry.Focused += (s, e) =>
        {
            _lastFocusedHexEntry = TextHexEntry;
            UpdateFocusIndicator();
        };
        BgHexEntry.Focused += (s, e) =>
        {
            _lastFocusedHexEntry = BgHexEntry;
            UpdateFocusIndicator();
        };

        // Initialize sliders and hex entries
        SetTextColor(_textColor);
        SetBackgroundColor(_backgroundColor);
        // SetTextColor and SetBackgroundColor only move sliders under the flag, so their handlers
        // skip; labels, hex entries and preview must be filled explicitly here.
        UpdateTextLabelsAndHex();
        UpdateBgLabelsAndHex();
        UpdatePreview();

        // Set TextHexEntry as the default focus
        _lastFocusedHexEntry = TextHexEntry;

        // Try to focus on the hex entry immediately to show text cursor
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(100); // Small delay to ensure UI is ready
            // Focusing also fires the Focused handler above, which records TextHexEntry again and
            // refreshes the border.
            TextHexEntry.Focus();
            UpdateFocusIndicator();
        });
    }
    
    /// <summary>
    /// Gives the Border around the recorded entry a blue stroke of thickness 3 and the other a grey
    /// stroke of 1; an entry whose parent is not a Border is left alone, and any exception is only
    /// logged.
    /// </summary>
    private void UpdateFocusIndicator()
    {
        try
        {
            // The TextHexEntry is wrapped in a Border in the XAML
            var textBorder = TextHexEntry.Parent as Border;
            var bgBorder = BgHexEntry.Parent as Border;
            
            if (textBorder != null)
            {
                if (_lastFocusedHexEntry == TextHexEntry)
                {
                    // Highlight focused TextHexEntry border
                    textBorder.Stroke = Colors.Blue;
                    textBorder.StrokeThickness = 3;
                }
                else
                {
                    // Reset to default color
                    textBorder.Stroke = Color.FromArgb("#CCCCCC");
                    textBorder.StrokeThickness = 1;
                }
            }
            
            if (bgBorder != null)
            {
                if (_lastFocusedHexEntry == BgHexEntry)
                {
                    // Highlight focused BgHexEntry border
                    bgBorder.Stroke = Colors.Blue;
                    bgBorder.StrokeThickness = 3;
                }
                else
                {
                    // Reset to default color
                    bgBorder.Stroke = Color.FromArgb("#CCCCCC");
                    bgBorder.StrokeThickness = 1;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ColorPicker] Failed to update focus indicator: {ex.Message}");
        }
    }

    private void ApplyTitle()
    {
        // Selected uses the selected-line title; every other LineType value gets the unselected
        // one.
        string key = _lineType == LineType.Selected ? "FontSelectedLineColor" : "FontUnselectedLineColor";
        string title = LocalizationHelper.GetText(key, _currentLanguage);
        HeaderLabel.Text = title;
    }

    private void ApplyLocalization()
    {
        PreviewText.Text = LocalizationHelper.GetText("PreviewText", _currentLanguage);
        QuickColorsLabel.Text = LocalizationHelper.GetText("QuickColors", _currentLanguage);
        TextColorSectionLabel.Text = LocalizationHelper.GetText("TextColor", _currentLanguage);
        BackgroundColorSectionLabel.Text = LocalizationHelper.GetText("BackgroundColor", _currentLanguage);
        ApplyButton.Text = LocalizationHelper.GetText("Apply", _currentLanguage);
        CancelButton.Text = LocalizationHelper.GetText("Cancel", _currentLanguage);
    }

    /// <summary>
    /// Returns the live fields, which Cancel has reset to the starting colors before RequestClose
    /// fires.
    /// </summary>
    public (Color textColor, Color backgroundColor, LineType lineType) GetSelectedColors()
    {
        return (_textColor, _backgroundColor, _lineType);
    }

    private void SetTextColor(Color color)
    {
        _isUpdating = true;
        // Color channels are 0–1 floats, so they are scaled to the slider range; a red of 0.5 puts
        // the slider at 127.5.
        TextRedSlider.Value = color.Red * 255;
        TextGreenSlider.Value = color.Green * 255;
        TextBlueSlider.Value = color.Blue * 255;
        TextAlphaSlider.Value = color.Alpha * 255;
        _isUpdating = false;
    }

    private void SetBackgroundColor(Color color)
    {
        _isUpdating = true;
        BgRedSlider.Value = color.Red * 255;
        BgGreenSlider.Value = color.Green * 255;
        BgBlueSlider.Value = color.Blue * 255;
        BgAlphaSlider.Value = color.Alpha * 255;
        _isUpdating = false;
    }

    private void OnTextSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_isUpdating) return;
        // The int casts truncate, so a slider at 127.5 yields channel 127 in the 0–255 overload of
        // FromRgba.
        _textColor = Color.FromRgba((int)TextRedSlider.Value, (int)TextGreenSlider.Value, (int)TextBlueSlider.Value, (int)TextAlphaSlider.Value);
        UpdateTextLabelsAndHex();
        UpdatePreview();
    }

    private void OnBgSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_isUpdating) return;
        _backgroundColor = Color.FromRgba((int)BgRedSlider.Value, (int)BgGreenSlider.Value, (int)BgBlueSlider.Value, (int)BgAlphaSlider.Value);
        UpdateBgLabelsAndHex();
        UpdatePreview();
    }

    private void OnTextHexEntryChanged(object? sender, TextChangedEventArgs e)
    {
        // The flag blocks re-entry when UpdateTextLabelsAndHex rewrites this entry; blank text is
        // ignored and the color is kept.
        if (_isUpdating || string.IsNullOrWhiteSpace(e.NewTextValue)) return;
        try
        {
            string hex = e.NewTextValue.Trim();
            if (!hex.StartsWith("#")) hex = "#" + hex;
            // Only complete input is used: six hex digits, or eight with alpha, once "#" is added.
            // Partial typing such as "12A" gives length 4 and is left alone until finished; text
            // that fails to parse is dropped by the catch.
            if (hex.Length == 7 || hex.Length == 9)
            {
                var c = Color.FromArgb(hex);
                _textColor = c;
                // Moves the sliders to match, then rewrites the entry in its normalized form under
                // the flag, so the rewrite does not re-enter this handler.
                SetTextColor(c);
                UpdateTextLabelsAndHex();
                UpdatePreview();
            }
        }
        catch { }
    }

    private void OnBgHexEntryChanged(object? sender, TextChangedEventArgs e)
    {
        // Same rules as the text entry handler, applied to the background color.
        if (_isUpdating || string.IsNullOrWhiteSpace(e.NewTextValue)) return;
        try
        {
            string hex = e.NewTextValue.Trim();
            if (!hex.StartsWith("#")) hex = "#" + hex;
            if (hex.Length == 7 || hex.Length == 9)
            {
                var c = Color.FromArgb(hex);
                _backgroundColor = c;
                SetBackgroundColor(c);
                UpdateBgLabelsAndHex();
                UpdatePreview();
            }
        }
        catch { }
    }

    /// <summary>
    /// Each quick-color button carries its hex string in CommandParameter; the color goes to the
    /// last focused hex entry, and the action sheet is used only when no entry is recorded.
    /// </summary>
    private async void OnQuickColorClicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is not Button btn || btn.CommandParameter is not string hex) return;
            var color = Color.FromArgb(hex);

            // If user last focused on one of the hex entries, apply immediately to that field
            if (_lastFocusedHexEntry == TextHexEntry)
            {
                ApplyColorToText(color);
                return;
            }
            else if (_lastFocusedHexEntry == BgHexEntry)
            {
                ApplyColorToBackground(color);
                return;
            }

            // Otherwise, ask the user which target to apply to
            var mainPage = Application.Current?.MainPage;
            if (mainPage == null)
            {
                Logger.Warning("[ColorPicker] Cannot show action sheet - Application.Current.MainPage is null");
                // Default to text color if no main page available
                ApplyColorToText(color);
                // Recording the text entry sends later quick-color clicks straight to the text
                // color.
                _lastFocusedHexEntry = TextHexEntry;
                return;
            }
            
            // The chosen label is compared with the same localized strings below; Cancel or
            // dismissal matches neither, so nothing changes.
            var action = await mainPage.DisplayActionSheet(
                LocalizationHelper.GetText("ColorPickerTitle", _currentLanguage),
                LocalizationHelper.GetText("Cancel", _currentLanguage),
                null,
                LocalizationHelper.GetText("TextColor", _currentLanguage),
                LocalizationHelper.GetText("BackgroundColor", _currentLanguage)
            );

            if (action == LocalizationHelper.GetText("TextColor", _currentLanguage))
            {
                ApplyColorToText(color);
                _lastFocusedHexEntry = TextHexEntry;
            }
            else if (action == LocalizationHelper.GetText("BackgroundColor", _currentLanguage))
            {
                ApplyColorToBackground(color);
                _lastFocusedHexEntry = BgHexEntry;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[ColorPicker] Error setting quick color: {ex.Message}", null);
        }
    }

    /// <summary>
    /// The field is set first because UpdateTextLabelsAndHex builds the hex text from _textColor,
    /// and the sliders must already match for its labels.
    /// </summary>
    private void ApplyColorToText(Color color)
    {
        _textColor = color;
        SetTextColor(color);
        UpdateTextLabelsAndHex();
        UpdatePreview();
    }

    private void ApplyColorToBackground(Color color)
    {
        _backgroundColor = color;
        SetBackgroundColor(color);
        UpdateBgLabelsAndHex();
        UpdatePreview();
    }

    private void UpdateTextLabelsAndHex()
    {
        _isUpdating = true;
        TextRedLabel.Text = ((int)TextRedSlider.Value).ToString();
        TextGreenLabel.Text = ((int)TextGreenSlider.Value).ToString();
        TextBlueLabel.Text = ((int)TextBlueSlider.Value).ToString();
        TextAlphaLabel.Text = ((int)TextAlphaSlider.Value).ToString();
        // A partly transparent color (alpha below 255, such as 128) is shown through ToArgbHex so
        // the alpha survives; a fully opaque one uses ToHex.
        TextHexEntry.Text = TextAlphaSlider.Value < 255 ? _textColor.ToArgbHex() : _textColor.ToHex();
        _isUpdating = false;
    }

    private void UpdateBgLabelsAndHex()
    {
        _isUpdating = true;
        BgRedLabel.Text = ((int)BgRedSlider.Value).ToString();
        BgGreenLabel.Text = ((int)BgGreenSlider.Value).ToString();
        BgBlueLabel.Text = ((int)BgBlueSlider.Value).ToString();
        BgAlphaLabel.Text = ((int)BgAlphaSlider.Value).ToString();
        // Same hex format rule as the text entry, keyed on the background alpha slider.
        BgHexEntry.Text = BgAlphaSlider.Value < 255 ? _backgroundColor.ToArgbHex() : _backgroundColor.ToHex();
        _isUpdating = false;
    }

    private void UpdatePreview()
    {
        // Both preview properties are reset on every change, whichever color moved.
        PreviewBackground.BackgroundColor = _backgroundColor;
        PreviewText.TextColor = _textColor;
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        // Leaves both fields as edited, so GetSelectedColors returns the new colors.
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        // Restore original colors
        _textColor = _originalTextColor;
        // Only the fields are reset; the host reading GetSelectedColors after RequestClose
        // receives the colors the panel opened with.
        _backgroundColor = _originalBackgroundColor;
        RequestClose?.Invoke(this, EventArgs.Empty);
    }
}
