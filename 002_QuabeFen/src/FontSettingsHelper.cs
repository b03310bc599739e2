/*
 * Turns stored display preferences (font family, weight, size and two pairs of line colours) into
 * CSS for the customer screen's web content. GetFontCssVariables reads Preferences and yields four
 * custom-property declaration strings, which BuildFontStyleBlock wraps into a :root block plus
 * rules that consume them. GetFontInjectionScript reads AppSettings instead and emits a
 * self-invoking JavaScript snippet that replaces one style element in the page. All paths share
 * the same lookup tables: a stored family index picks a display name from FontFamilies, which
 * FontFamilyMap turns into a CSS font stack, and a size index is offset by one into FontSizes.
 * ConvertToCssColor normalises the colour strings in the CSS outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using QuabeFen;

namespace QuabeFen;

/// <summary>
/// Injects font settings CSS into WebViews based on user preferences
/// </summary>
public static class FontSettingsHelper
{
    /// <summary>
    /// Get CSS font-related variables for direct injection into HTML
    /// </summary>
    public static (string fontCss, string weightCss, string sizeCss, string colorCss) GetFontCssVariables()
    {
        // The stored index is a position in FontFamilies, so reordering that array changes what
        // saved settings mean; an out-of-range index or a name missing from FontFamilyMap keeps
        // the "Courier, monospace" fallback.
        var fontFamilyIndex = Preferences.Get("FontFamilyIndex", 0);
        var fontFamilyCss = "Courier, monospace";
        if (fontFamilyIndex >= 0 && fontFamilyIndex < FontFamilies.Length)
        {
            if (FontFamilyMap.TryGetValue(FontFamilies[fontFamilyIndex], out var css))
            {
                fontFamilyCss = css;
            }
        }
        Logger.Info($"[FontSettings] Font family index: {fontFamilyIndex}, CSS: {fontFamilyCss}");

        // Unknown weight indexes fall back to bold, the same as the default index 1, so a stored 5
        // yields "700".
        var fontWeightIndex = Preferences.Get("FontWeight", 1);
        var fontWeight = fontWeightIndex switch
        {
            0 => "400",
            1 => "700",
            2 => "900",
            _ => "700"
        };
        Logger.Info($"[FontSettings] Font weight index: {fontWeightIndex}, Weight: {fontWeight}");

        // Index 0 means automatic: the size scales with viewport width and height instead of being
        // a fixed pixel value.
        var fontSizeIndex = Preferences.Get("FontSizeIndex", 0);
        string fontSize;
        if (fontSizeIndex == 0)
        {
            fontSize = "calc(1.2vw + 0.8vh)";
            Logger.Info("[FontSettings] Font size: Automatic (responsive)");
        }
        else
        {
            // Non-zero indexes are one-based into FontSizes, so index 9 reads FontSizes[8] = 24
            // and gives "24px"; with 23 entries the valid range is 1 to 23, and anything else also
            // yields "24px".
            var sizeIndex = fontSizeIndex - 1;
            fontSize = sizeIndex >= 0 && sizeIndex < FontSizes.Length 
                ? $"{FontSizes[sizeIndex]}px" 
                : "24px";
            Logger.Info($"[FontSettings] Font size index: {fontSizeIndex}, Size: {fontSize}");
        }

        // An eight-digit ARGB preference becomes an rgba() value, and a missing or "transparent"
        // background stays transparent.
        var normalTextColor = ConvertToCssColor(Preferences.Get("FontUnselectedTextColor", "#FFFFFF"));
        var normalBgColor = ConvertToCssColor(Preferences.Get("FontUnselectedBgColor", "transparent"));
        var selectedTextColor = ConvertToCssColor(Preferences.Get("FontSelectedTextColor", "#000000"));
        var selectedBgColor = ConvertToCssColor(Preferences.Get("FontSelectedBgColor", "#00FFFF"));
        Logger.Info($"[FontSettings] Unselected Colors: Text={normalTextColor}, Bg={normalBgColor}");
        Logger.Info($"[FontSettings] Selected Colors: Text={selectedTextColor}, Bg={selectedBgColor}");

        // The leading line break of this verbatim string lets it sit directly after the size
        // declaration in BuildFontStyleBlock without running onto the same line.
        var colorCss = $@"
    --customer-text-color: {normalTextColor};
    --customer-bg-color: {normalBgColor};
    --customer-selected-text-color: {selectedTextColor};
    --customer-selected-bg-color: {selectedBgColor};";

        // Each element is a complete declaration ending in a semicolon, ready to drop inside a CSS
        // rule body; the colour element holds four declarations.
        return (
            $"--customer-font-family: {fontFamilyCss};",
            $"--customer-font-weight: {fontWeight};",
            $"--customer-font-size: {fontSize};",
            colorCss
        );
    }

    /// <summary>
    /// Build complete CSS style block with font variables for injection
    /// </summary>
    public static string BuildFontStyleBlock()
    {
        // Preferences are read again on every call, so the block reflects the values saved at that
        // moment.
        var (fontCss, weightCss, sizeCss, colorCss) = GetFontCssVariables();
        // Values live as custom properties on :root and the rules below only reference them
        // through var(), so sizing covers panels and every cell class while colours apply to whole
        // lines; !important lets these rules win over the page's own stylesheet. Doubled braces
        // produce literal CSS braces in the interpolated string.
        return $@"
        :root {{
            {fontCss}
            {weightCss}
            {sizeCss}{colorCss}
        }}
        .panel-base, .cLine, .cArticle, .cQuantity, .cPriceUni, .cTotal {{
            font-family: var(--customer-font-family) !important;
            font-weight: var(--customer-font-weight) !important;
            font-size: var(--customer-font-size) !important;
            line-height: 1.15 !important;
        }}
        .cLine {{
            color: var(--customer-text-color) !important;
            background-color: var(--customer-bg-color) !important;
        }}
        .cLineSelected {{
            color: var(--customer-selected-text-color) !important;
            background-color: var(--customer-selected-bg-color) !important;
        }}
    ";
    }

    /// <summary>
    /// Generate JavaScript to apply font settings to a WebView
    /// </summary>
    public static string GetFontInjectionScript()
    {
        // Any exception while building the script is caught below, so callers get JavaScript back
        // rather than an exception.
        try
        {
            // These come from AppSettings rather than Preferences, under the keys FontWeightIndex
            // and the *LineColor names instead of the keys GetFontCssVariables reads.
            var fontFamilyIndex = AppSettings.Get("FontFamilyIndex", 0);
            var fontSizeIndex = AppSettings.Get("FontSizeIndex", 0);
            var fontWeightIndex = AppSettings.Get("FontWeightIndex", 1);
            var normalBackgroundLineColor = AppSettings.Get("NormalBackgroundLineColor", "#FFFFFF");
            var normalTextLineColor = AppSettings.Get("NormalTextLineColor", "#000000");
            var selectedBackgroundLineColor = AppSettings.Get("SelectedBackgroundLineColor", "#00FFFF");
            var selectedTextLineColor = AppSettings.Get("SelectedTextLineColor", "#000000");

            // Get font family CSS
            var fontFamilyCss = fontFamilyIndex < FontFamilies.Length 
                ? FontFamilyMap.GetValueOrDefault(FontFamilies[fontFamilyIndex], "'Courier New', Courier, monospace") 
                : "'Courier New', Courier, monospace";

            // Get font size CSS
            string fontSizeCss;
            if (fontSizeIndex == 0)
            {
                // Automatic: use responsive CALC
                fontSizeCss = "calc(1.2vw + 0.8vh)";
            }
            else
            {
                // Same one-based lookup as above, e.g. index 1 gives FontSizes[0] = 8, so "8px".
                var sizeIndex = fontSizeIndex - 1;
                fontSizeCss = sizeIndex >= 0 && sizeIndex < FontSizes.Length 
                    ? $"{FontSizes[sizeIndex]}px" 
                    : "24px";
            }

            // Get font weight
            int fontWeight = fontWeightIndex switch
            {
                0 => 400,      // Regular
                1 => 700,      // Bold
                2 => 900,      // ExtraBold
                _ => 700       // Default to Bold
            };

            // Build dynamic CSS rules
            var script = $@"
(function() {{
    console.log('[FontSettings] Injecting font settings...');
    
    try {{
        // Remove existing style if present
        var existingStyle = document.getElementById('dynamic-font-styles');
        if (existingStyle) {{
            existingStyle.remove();
            console.log('[FontSettings] Removed old styles');
        }}

        // Create new style element
        var style = document.createElement('style');
        style.id = 'dynamic-font-styles';
        style.innerHTML = `
            /* Override base panel font settings */
            .panel-base {{
                font-family: {fontFamilyCss} !important;
                font-size: {fontSizeCss} !important;
                font-weight: {fontWeight} !important;
            }}

            /* Normal line styles (targets .cLine from CustomerScreen.html) */
            .cLine {{
                background-color: {ConvertToCssColor(normalBackgroundLineColor)} !important;
                color: {ConvertToCssColor(normalTextLineColor)} !important;
                font-family: {fontFamilyCss} !important;
                font-size: {fontSizeCss} !important;
                font-weight: {fontWeight} !important;
            }}

            /* Selected line styles (targets .cLineSelected from CustomerScreen.html) */
            .cLineSelected {{
                background-color: {ConvertToCssColor(selectedBackgroundLineColor)} !important;
                color: {ConvertToCssColor(selectedTextLineColor)} !important;
            }}

            /* Apply to all child elements inside lines */
            .cLine .cArticle,
            .cLine .cQuantity,
            .cLine .cPriceUni,
            .cLine .cTotal {{
                color: inherit !important;
                font-family: inherit !important;
                font-size: inherit !important;
                font-weight: inherit !important;
            }}

            /* Selected line child elements */
            .cLineSelected .cArticle,
            .cLineSelected .cQuantity,
            .cLineSelected .cPriceUni,
            .cLineSelected .cTotal {{
                color: inherit !important;
            }}
        `;

        document.head.appendChild(style);
        
        console.log('[FontSettings] Font settings injected successfully');
        console.log('   Font: {fontFamilyCss.Replace("'", "\\'")}');
        console.log('   Size: {fontSizeCss}');
        console.log('   Weight: {fontWeight}');
        console.log('   Normal: {normalTextLineColor} on {normalBackgroundLineColor}');
        console.log('   Selected: {selectedTextLineColor} on {selectedBackgroundLineColor}');
        
        // Return success object for C# verification
        return {{ success: true, font: '{fontFamilyCss.Replace("'", "\\'")}', size: '{fontSizeCss}', weight: {fontWeight} }};
    }} catch(e) {{
        console.error('[FontSettings] Injection failed:', e);
        return {{ success: false, error: e.message }};
    }}
}})();
";
            // The script removes any element with id dynamic-font-styles before appending a fresh
            // one, so repeated injection replaces the rules instead of stacking them. The CSS sits
            // in a JavaScript template literal, so quotes in font stacks need no escaping there,
            // while in the single-quoted console.log and return strings each ' is escaped as \'.
            // Evaluating the snippet yields the object the function returns.
            return script;
        }
        catch (Exception ex)
        {
            Logger.Error($"FontSettingsHelper - Failed to generate injection script", ex);
            // The fallback is itself JavaScript, so the caller can evaluate it the same way; it
            // only writes an error to the page console.
            return "console.error('[FontSettings] Failed to generate font injection script');";
        }
    }

    /// <summary>
    /// Convert Color to CSS hex format
    /// </summary>
    private static string ColorToCss(Color color)
    {
        // Each channel is a 0–1 float scaled to 0–255 and truncated by the cast, e.g. Red 0.5
        // gives 127.5, cast to 127, written as "7F"; alpha is dropped.
        byte r = (byte)(color.Red * 255);
        byte g = (byte)(color.Green * 255);
        byte b = (byte)(color.Blue * 255);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Handles "#RRGGBB", "#AARRGGBB" and "transparent"; other shapes come back with their leading
    /// '#' removed.
    /// </summary>
    private static string ConvertToCssColor(string hexColor)
    {
        // Null, empty and "transparent" in any letter case all map to the CSS keyword, which is
        // also the default for the unselected background.
        if (string.IsNullOrEmpty(hexColor) || hexColor.Equals("transparent", System.StringComparison.OrdinalIgnoreCase))
            return "transparent";

        try
        {
            // TrimStart removes every leading '#', not just one, before the length is checked.
            hexColor = hexColor.TrimStart('#');
            if (hexColor.Length == 8)
            {
                // Eight digits are read as alpha first, then red, green, blue.
                var alpha = System.Convert.ToByte(hexColor.Substring(0, 2), 16);
                var red = System.Convert.ToByte(hexColor.Substring(2, 2), 16);
                var green = System.Convert.ToByte(hexColor.Substring(4, 2), 16);
                var blue = System.Convert.ToByte(hexColor.Substring(6, 2), 16);
                // Alpha becomes a 0–1 fraction rounded to three places and printed with the
                // invariant culture so the separator is always a dot: "80FF0000" gives alpha 128,
                // 128/255 ≈ 0.50196, so "rgba(255, 0, 0, 0.502)".
                var alphaF = System.Math.Round(alpha / 255.0, 3);
                return $"rgba({red}, {green}, {blue}, {alphaF.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
            }
            else if (hexColor.Length == 6)
            {
                // Six characters only get the '#' back; their digits are not parsed here.
                return "#" + hexColor;
            }
        }
        catch (System.Exception ex)
        {
            // Reached when an eight-character value holds non-hex characters, since Convert.ToByte
            // then throws; execution then falls through to the final return.
            Logger.Error($"[FontSettings] Failed to convert color {hexColor}: {ex.Message}", null);
        }
        // For failed parses and lengths other than 6 or 8, the result is the input with '#'
        // stripped, e.g. "#FFF" comes back as "FFF".
        return hexColor;
    }

    /// <summary>
    /// Get current font settings as a summary string (for debugging)
    /// </summary>
    public static string GetFontSettingsSummary()
    {
        var fontFamilyIndex = Preferences.Get("FontFamilyIndex", 0);
        // Reports the FontBold flag rather than a weight index, while family, size and colours use
        // the same Preferences keys as GetFontCssVariables.
        var isBold = Preferences.Get("FontBold", true);
        var fontSizeIndex = Preferences.Get("FontSizeIndex", 0);
        
        // An out-of-range index prints "Unknown" instead of falling back to a default font.
        var fontName = fontFamilyIndex >= 0 && fontFamilyIndex < FontFamilies.Length ? FontFamilies[fontFamilyIndex] : "Unknown";
        // Mirrors the one-based lookup: 0 prints "Automatic", index 9 prints "24px", and
        // out-of-range values print "Unknown" rather than 24px.
        var fontSize = fontSizeIndex == 0 ? "Automatic" : (fontSizeIndex - 1 >= 0 && fontSizeIndex - 1 < FontSizes.Length ? $"{FontSizes[fontSizeIndex - 1]}px" : "Unknown");
        
        // Colours are shown as stored, without ConvertToCssColor, so eight-digit values appear in
        // raw ARGB form.
        var normalTextColor = Preferences.Get("FontUnselectedTextColor", "#FFFFFF");
        var normalBgColor = Preferences.Get("FontUnselectedBgColor", "transparent");
        var selectedTextColor = Preferences.Get("FontSelectedTextColor", "#000000");
        var selectedBgColor = Preferences.Get("FontSelectedBgColor", "#00FFFF");

        return $"Font: {fontName}, Bold: {isBold}, Size: {fontSize}, " +
               $"Unsel: {normalTextColor}/{normalBgColor}, Sel: {selectedTextColor}/{selectedBgColor}";
    }

    // Font families available
    private static readonly string[] FontFamilies = new[]
    {
        "Courier New (Monospace)", "Consolas (Monospace)", "Lucida Console (Monospace)", 
        "Monaco (Monospace)", "Source Code Pro (Monospace)", "Arial", "Arial Narrow",
        "Verdana", "Tahoma", "Trebuchet MS", "Segoe UI", "Roboto", "Helvetica",
        "Georgia", "Times New Roman", "Impact"
    };

    // CSS font family mapping
    private static readonly Dictionary<string, string> FontFamilyMap = new()
    {
        { "Courier New (Monospace)", "'Courier New', Courier, monospace" },
        { "Consolas (Monospace)", "'Consolas', 'Courier New', monospace" },
        { "Lucida Console (Monospace)", "'Lucida Console', Monaco, monospace" },
        { "Monaco (Monospace)", "'Monaco', 'Courier New', monospace" },
        { "Source Code Pro (Monospace)", "'Source Code Pro', 'Consolas', monospace" },
        { "Arial", "Arial, Helvetica, sans-serif" },
        { "Arial Narrow", "'Arial Narrow', Arial, sans-serif" },
        { "Verdana", "Verdana, Geneva, sans-serif" },
        { "Tahoma", "Tahoma, Verdana, sans-serif" },
        { "Trebuchet MS", "'Trebuchet MS', Tahoma, sans-serif" },
        { "Segoe UI", "'Segoe UI', 'Helvetica Neue', sans-serif" },
        { "Roboto", "Roboto, 'Segoe UI', sans-serif" },
        { "Helvetica", "Helvetica, Arial, sans-serif" },
        { "Georgia", "Georgia, serif" },
        { "Times New Roman", "'Times New Roman', Times, serif" },
        { "Impact", "Impact, Charcoal, sans-serif" }
    };

    // Font sizes in pixels
    private static readonly int[] FontSizes = new[] 
    { 
        8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30, 32, 
        36, 40, 44, 48, 52, 56, 60, 64, 72, 80 
    };
}
