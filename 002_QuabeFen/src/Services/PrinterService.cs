/*
 * Turns receipt text containing ESC/POS control characters into a raw byte stream and sends it to
 * a Windows printer through the spooler, returning a camel-case JSON status string instead of
 * throwing. PrintEscText runs the pipeline. ApplyAutoResetFormatting closes bold, underline and
 * size at each line feed. PreprocessReceiptImages then swaps base64 images in angle brackets for
 * GS v 0 raster blocks built by the bitmap helpers, and SendEscPosToPrinter writes the result
 * through the winspool calls. If the raw write fails, CleanTextForFallback strips control codes
 * and SendSimpleTextToPrinter prints the rest through a GDI PrintDocument. Raster bytes travel as
 * chars 0–255 inside .NET strings and become bytes again only at the ISO-8859-1 encoding step, so
 * nothing after image preprocessing may re-encode or rewrite them.
 */
namespace QuabeFen.Services
{
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.Json;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Text.RegularExpressions;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Every member is static; the only shared field is the read-only serializer options used for
    /// each JSON response.
    /// </summary>
    public class PrinterService
    {
        // P/Invoke declarations for raw printing through the spooler
        [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        /// <summary>
        /// Releases the handle from OpenPrinter; SendEscPosToPrinter calls it in its finally block
        /// whenever the handle is non-zero, so an opened handle is released on every exit path.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Level 1 makes the spooler read the DOCINFOA as a DOC_INFO_1 structure, passed by pointer
        /// through the LPStruct marshalling; this call must come before StartPagePrinter.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        /// <summary>
        /// Closes the document opened by StartDocPrinter and must follow EndPagePrinter, the order
        /// SendEscPosToPrinter keeps.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        /// <summary>
        /// Opens a page inside the started document; WritePrinter data has to go between this call
        /// and EndPagePrinter.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// Closes the page opened by StartPagePrinter, before the document is ended.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// Copies dwCount bytes from unmanaged memory at pBytes to the spooler and reports in
        /// dwWritten how many were accepted; the buffer must stay allocated until the call returns.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        // Structure for DOCINFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            /// <summary>
            /// Job name shown in the print queue; SendEscPosToPrinter replaces this default with
            /// its own name.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName = "Raw Print Job";
            
            /// <summary>
            /// Left null so the spooler delivers the job to the printer's port rather than to a
            /// file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string? pOutputFile = null;
            
            /// <summary>
            /// RAW makes the spooler pass the bytes to the device unchanged, without driver
            /// rendering, which is what lets ESC/POS commands and raster data reach the printer
            /// intact.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType = "RAW";
        }

        // JSON serializer options for consistent output
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// ESC/POS text printing with STRICT auto-reset formatting and automatic cut
        /// Applies bold/emphasized normal state after each LF, added cutter cmd at the end
        /// Handles ESC/POS base64 images with high-quality raster conversion
        /// </summary>
        public static string PrintEscText(string receiptText, string? printerName = "", bool forceCut = true, bool centerImages = true)
        {
            // The null-conditional lets a null receiptText be logged as length 0 before validation
            // rejects it.
            Logger.Info($"PrintEscText started - Printer: '{printerName}', TextLength: {receiptText?.Length ?? 0}, ForceCut: {forceCut}, CenterImages: {centerImages}");
            
            // Any exception in the pipeline is caught below and turned into a JSON error object,
            // so callers get a string back rather than an exception.
            try
            {
                // Null and empty input both stop here, before any printer is contacted.
                if (string.IsNullOrEmpty(receiptText))
                {
                    var errorResponse = new { success = false, message = "No text provided for printing", error = "validation_error" };
                    Logger.Error("PrintEscText failed - No text provided", null);
                    return JsonSerializer.Serialize(errorResponse, _jsonOptions);
                }

                // CRITICAL: Check for existing cut command FIRST
                var hasExistingCutCommand = HasCutCommand(receiptText);
                if (hasExistingCutCommand && forceCut)
                {
                    forceCut = false;
                    Logger.Info("PrintEscText - Cut command detected in text, disabling forceCut");
                }

                forceCut = false;

                // Timing starts after validation and covers formatting, image conversion, printer
                // lookup and both send attempts.
                var startTime = DateTime.Now;
                
                // Step 1: Apply STRICT auto-reset formatting (before the images, so it never runs over raster bytes)
                var processedText = ApplyAutoResetFormatting(receiptText);
                Logger.Info($"PrintEscText - ESC/POS formatting applied, length: {processedText.Length}");
                
                // Step 2: Preprocess images in the text
                processedText = PreprocessReceiptImages(processedText, 384, centerImages);
                Logger.Info($"PrintEscText - Image preprocessing completed, processed length: {processedText.Length}");
                
                // Step 3: Force cut ONLY if no cut command was found in original text
                if (forceCut)
                {
                    processedText = EnsureCutAtEnd(processedText);
                    Logger.Info($"PrintEscText - Cut command added to end");
                }

                // Step 4: Determine target printer
                var targetPrinter = printerName;
                // A null or empty printerName selects the system default printer.
                if (string.IsNullOrEmpty(targetPrinter))
                {
                    try
                    {
                        // A new PrintDocument's settings point at the default printer, so its
                        // PrinterName is the default's name.
                        var printDoc = new PrintDocument();
                        targetPrinter = printDoc.PrinterSettings.PrinterName;
                        Logger.Info($"PrintEscText - Using default printer: '{targetPrinter}'");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("PrintEscText - Failed to get default printer", ex);
                        // An empty name makes both send methods reject the job and return false,
                        // so the response reports failure instead of throwing.
                        targetPrinter = "";
                    }
                }

                // Step 5: Send to printer with enhanced error handling
                Logger.Info($"PrintEscText - Attempting to send to printer: '{targetPrinter}'");
                // The raw spooler send is tried first because only it carries the ESC/POS bytes
                // and raster images through unchanged.
                var success = SendEscPosToPrinter(targetPrinter, processedText);
                
                if (!success)
                {
                    // Try fallback to simple text printing
                    Logger.Warning("PrintEscText - ESC/POS printing failed, trying simple text fallback");
                    // The fallback receives the processed text with control codes stripped, so
                    // formatting, images and cuts are lost and only readable characters are drawn
                    // through GDI.
                    success = SendSimpleTextToPrinter(targetPrinter, CleanTextForFallback(processedText));
                }

                var endTime = DateTime.Now;
                // Elapsed milliseconds as a double, taken from two wall-clock readings.
                var processingTime = (endTime - startTime).TotalMilliseconds;

                // The anonymous type's lowercase names pass through the camel-case policy
                // unchanged; existingCutDetected reflects the check made on the input before any
                // processing, and the two lengths show how much formatting and raster data were
                // added.
                var response = new
                {
                    success = success,
                    message = success ? "Print sent directly to printer" : "Failed to send to printer",
                    printer = targetPrinter,
                    mode = "direct_print",
                    originalTextLength = receiptText.Length,
                    processedTextLength = processedText.Length,
                    forceCutApplied = forceCut,
                    existingCutDetected = hasExistingCutCommand,
                    processingTimeMs = processingTime,
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                Logger.Info($"PrintEscText completed - Success: {success}, ProcessingTime: {processingTime}ms, Printer: '{targetPrinter}'");
                return JsonSerializer.Serialize(response, _jsonOptions);
            }
            catch (Exception ex)
            {
                Logger.Error("PrintEscText failed with exception", ex);
                var errorResponse = new { success = false, message = ex.Message, error = "direct_print_error" };
                return JsonSerializer.Serialize(errorResponse, _jsonOptions);
            }
        }

        /// <summary>
        /// Asynchronous ESC/POS printing - for backward compatibility, same as sync version
        /// </summary>
        public static string PrintEscTextAsyncDirect(string receiptText, string? printerName = "", bool forceCut = true, bool centerImages = true)
        {
            // Runs synchronously on the caller's thread; the result and side effects are exactly
            // those of PrintEscText.
            return PrintEscText(receiptText, printerName, forceCut, centerImages);
        }

        /// <summary>
        /// Legacy method for backward compatibility
        /// </summary>
        public static string PrintEscTextAsyncWithImageReady(string escPosText, string? printerName = "", bool forceCut = true)
        {
            Logger.Info($"PrintEscTextAsyncWithImageReady started - Printer: '{printerName}', TextLength: {escPosText?.Length ?? 0}");
            
            try
            {
                // Null and empty input are rejected with their own error code before any printer
                // is contacted.
                if (string.IsNullOrEmpty(escPosText))
                {
                    var errorResponse = new { success = false, message = "No ESC/POS text provided", error = "escpos_validation_error" };
                    Logger.Error("PrintEscTextAsyncWithImageReady failed - No ESC/POS text provided", null);
                    return JsonSerializer.Serialize(errorResponse, _jsonOptions);
                }

                var startTime = DateTime.Now;
                
                // Unlike PrintEscText, no image preprocessing happens here, so an angle-bracket
                // image tag reaches the printer as plain characters.
                var processedText = ApplyAutoResetFormatting(escPosText);
                // forceCut is honoured here: EnsureCutAtEnd appends a full cut only when
                // HasCutCommand finds none, so text that already contains a cut is not given a
                // second one.
                if (forceCut)
                {
                    processedText = EnsureCutAtEnd(processedText);
                }

                // Same default-printer lookup as PrintEscText; a failed lookup leaves an empty
                // name that both send methods reject.
                var targetPrinter = printerName;
                if (string.IsNullOrEmpty(targetPrinter))
                {
                    try
                    {
                        var printDoc = new PrintDocument();
                        targetPrinter = printDoc.PrinterSettings.PrinterName;
                        Logger.Info($"PrintEscTextAsyncWithImageReady - Using default printer: '{targetPrinter}'");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("PrintEscTextAsyncWithImageReady - Failed to get default printer", ex);
                        targetPrinter = "";
                    }
                }

                var success = SendEscPosToPrinter(targetPrinter, processedText);
                
                if (!success)
                {
                    Logger.Warning($"PrintEscTextAsyncWithImageReady - ESC/POS printing failed, trying simple text fallback");
                    // As in PrintEscText, the fallback prints only the characters left after
                    // control codes are stripped.
                    success = SendSimpleTextToPrinter(targetPrinter, CleanTextForFallback(processedText));
                }

                var endTime = DateTime.Now;
                var processingTime = (endTime - startTime).TotalMilliseconds;

                // mode reads failed on failure, unlike the fixed mode value in PrintEscText's
                // response.
                var response = new
                {
                    success = success,
                    message = success ? "ESC/POS sent directly with auto-reset and cut" : "Failed to send ESC/POS",
                    printer = targetPrinter,
                    mode = success ? "direct_escpos_with_autoreset" : "failed",
                    originalTextLength = escPosText.Length,
                    processedTextLength = processedText.Length,
                    forceCutApplied = forceCut,
                    processingTimeMs = processingTime,
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                Logger.Info($"PrintEscTextAsyncWithImageReady completed - Success: {success}, ProcessingTime: {processingTime}ms");
                return JsonSerializer.Serialize(response, _jsonOptions);
            }
            catch (Exception ex)
            {
                Logger.Error("PrintEscTextAsyncWithImageReady failed with exception", ex);
                // Uses its own error code, distinct from the one PrintEscText returns for an
                // exception.
                var errorResponse = new { success = false, message = ex.Message, error = "direct_error" };
                return JsonSerializer.Serialize(errorResponse, _jsonOptions);
            }
        }

        /// <summary>
        /// Finds all images in receipt text and converts base64 ones to EscPos format
        /// </summary>
        public static string PreprocessReceiptImages(string receiptText, int maxImageWidth = 384, bool centerImages = true)
        {
            // Null or empty text is returned as it came, with nothing logged.
            if (string.IsNullOrEmpty(receiptText))
                return receiptText;
            
            Logger.Info($"PreprocessReceiptImages started - TextLength: {receiptText.Length}, MaxWidth: {maxImageWidth}, Center: {centerImages}");
            
            try
            {
                // Regular expression to find <data> tags (base64 images)
                string pattern = @"<([^>]+)>";
                // The pattern matches any non-empty run between < and > that contains no >, so
                // markup-like text is matched too; IsBase64ImageData then filters out whatever is
                // not image data.
                var matches = Regex.Matches(receiptText, pattern);
                
                // With no tags at all the original string is returned unchanged.
                if (matches.Count == 0)
                {
                    Logger.Info("PreprocessReceiptImages - No images found in text");
                    return receiptText;
                }
                
                Logger.Info($"PreprocessReceiptImages - Found {matches.Count} potential images");
                
                // Replacements go into a copy while the matches still refer to the unchanged
                // original, so positions never shift under the loop.
                string processedText = receiptText;
                int imagesProcessed = 0;
                
                foreach (Match match in matches)
                {
                    // Group 1 is the text between the brackets, without the brackets themselves.
                    string imageData = match.Groups[1].Value;
                    
                    // Tags that fail the image check stay in the text exactly as written.
                    if (IsBase64ImageData(imageData))
                    {
                        try
                        {
                            Logger.Info($"PreprocessReceiptImages - Processing image {imagesProcessed + 1}, DataLength: {imageData.Length}");
                            
                            // Convert base64 to high-quality ESC/POS raster format
                            string escPosImage = ConvertBase64ToEscPosRaster(imageData, maxImageWidth, centerImages);
                            // Replace swaps every occurrence of the tag, so a repeated image is
                            // converted once and its later matches find nothing left to replace.
                            // When conversion fails inside ConvertBase64ToEscPosRaster it returns
                            // an empty string, so the tag simply disappears and is still counted.
                            processedText = processedText.Replace(match.Value, escPosImage);
                            imagesProcessed++;
                            Logger.Info($"PreprocessReceiptImages - Successfully converted image {imagesProcessed}");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"PreprocessReceiptImages - Failed to convert image {imagesProcessed + 1}", ex);
                            // Remove the invalid tag
                            processedText = processedText.Replace(match.Value, "");
                        }
                    }
                }
                
                Logger.Info($"PreprocessReceiptImages completed - Processed {imagesProcessed} images, FinalLength: {processedText.Length}");
                return processedText;
            }
            catch (Exception ex)
            {
                Logger.Error("PreprocessReceiptImages failed", ex);
                // If the matching or the loop itself throws, the untouched input is returned and
                // any replacements already made are discarded.
                return receiptText;
            }
        }

        /// <summary>
        /// Checks if data looks like valid base64 image data
        /// </summary>
        private static bool IsBase64ImageData(string data)
        {
            // Anything under 100 characters is rejected, so short tags such as <b> are never
            // images. A candidate must then pass both tests: a JPEG, PNG or GIF prefix, a ==
            // anywhere, or a ; somewhere, and every character drawn from letters, digits, +, /, =
            // or ;. Whitespace, line breaks, '-' or '_' fail the second test, and so does a data:
            // URI prefix because of its ':' and ','.
            if (string.IsNullOrEmpty(data) || data.Length < 100)
                return false;
                
            // Basic check for common base64 image indicators and format
            bool isValid = (data.StartsWith("/9j/") || // JPEG
                           data.StartsWith("iVBORw0KGgo") || // PNG
                           data.StartsWith("R0lGOD") || // GIF
                           data.Contains("==") || // Base64 padding
                           data.Contains(";")) && // Chunked base64
                           data.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=' || c == ';');
                
            Logger.Debug($"IsBase64ImageData - DataLength: {data.Length}, Valid: {isValid}");
            return isValid;
        }

        /// <summary>
        /// Converts base64 image to high-quality ESC/POS raster format
        /// </summary>
        private static string ConvertBase64ToEscPosRaster(string base64Data, int maxWidth = 384, bool centerImage = true)
        {
            // Null or empty data yields an empty string, which the caller splices in place of the
            // tag.
            if (string.IsNullOrEmpty(base64Data))
            {
                Logger.Warning("ConvertBase64ToEscPosRaster - Empty base64 data");
                return "";
            }

            Logger.Info($"ConvertBase64ToEscPosRaster started - DataLength: {base64Data.Length}, MaxWidth: {maxWidth}");

            try
            {
                // Handle chunked base64 (chunks separated by ';')
                var dataChunks = base64Data.Split(';');
                // Splitting on ; and taking the first chunk longer than 100 characters means only
                // one chunk is ever decoded: for "abc;<long>;<long>" the second piece is used and
                // the third is ignored. When no chunk is that long, the first piece is used.
                string fullBase64 = dataChunks.FirstOrDefault(chunk => chunk.Length > 100) ?? dataChunks[0];
                
                // Clean the base64 string
                fullBase64 = fullBase64.Trim();
                
                // Empty happens for input such as ";..." where the first chunk is empty and no
                // chunk exceeds 100 characters.
                if (string.IsNullOrEmpty(fullBase64))
                {
                    Logger.Warning("ConvertBase64ToEscPosRaster - No valid image data found after processing");
                    return "";
                }
                
                // Decode base64 to byte array
                var imageBytes = Convert.FromBase64String(fullBase64);
                // A malformed base64 string has already thrown FormatException on the line above;
                // the catch below turns that into an empty result.
                Logger.Info($"ConvertBase64ToEscPosRaster - Decoded {imageBytes.Length} bytes");
                
                using var ms = new MemoryStream(imageBytes);
                // GDI+ decodes whatever image format the bytes hold; bytes that are not a
                // supported image throw ArgumentException, which also becomes an empty result. The
                // stream is declared first, so it is disposed after the bitmap, at the end of the
                // method once the raster string is built.
                using var originalBitmap = new Bitmap(ms);
                
                Logger.Info($"ConvertBase64ToEscPosRaster - Original bitmap: {originalBitmap.Width}x{originalBitmap.Height}");
                
                // Convert to high-quality raster format
                var escPosRaster = ConvertBitmapToEscPosRaster(originalBitmap, maxWidth, centerImage);
                
                Logger.Info($"ConvertBase64ToEscPosRaster completed - ESC/POS length: {escPosRaster.Length}");
                return escPosRaster;
            }
            catch (Exception ex)
            {
                Logger.Error("ConvertBase64ToEscPosRaster failed", ex);
                return "";
            }
        }

        /// <summary>
        /// Converts a bitmap to ESC/POS raster commands using threshold monochrome conversion
        /// </summary>
        private static string ConvertBitmapToEscPosRaster(Bitmap originalBitmap, int maxWidth = 384, bool centerImage = true)
        {
            // A null bitmap yields an empty string rather than an exception.
            if (originalBitmap == null)
            {
                Logger.Warning("ConvertBitmapToEscPosRaster - Null bitmap provided");
                return "";
            }

            Logger.Info($"ConvertBitmapToEscPosRaster started - Original: {originalBitmap.Width}x{originalBitmap.Height}, MaxWidth: {maxWidth}");

            try
            {
                // Calculate new dimensions (maintain aspect ratio)
                int newWidth = Math.Min(originalBitmap.Width, maxWidth);
                // Images are only ever scaled down: 800x400 with maxWidth 384 becomes 384x192,
                // while 200x100 keeps its size. The height is truncated, so a very wide, thin
                // image can scale to 0 rows, which makes the Bitmap constructor throw and the
                // method return an empty string.
                int newHeight = (int)((double)originalBitmap.Height * newWidth / originalBitmap.Width);
                
                Logger.Info($"ConvertBitmapToEscPosRaster - Resizing to: {newWidth}x{newHeight}");
                
                // Create resized image with high-quality scaling
                using var resizedBitmap = new Bitmap(newWidth, newHeight);
                // The Graphics object is disposed before the resized bitmap because it is declared
                // after it.
                using var graphics = Graphics.FromImage(resizedBitmap);
                
                // Set high-quality rendering options
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Bicubic resampling produces intermediate colours at edges, which the monochrome
                // step then thresholds.
                graphics.DrawImage(originalBitmap, 0, 0, newWidth, newHeight);
                
                // Convert to monochrome
                using var monochromeBitmap = ConvertToMonochrome(resizedBitmap);
                
                // Raster bytes are stored in this string as chars 0–255; the ISO-8859-1 encoding
                // in SendEscPosToPrinter turns each one back into the same byte.
                var escPosRaster = new StringBuilder();
                
                // Center alignment for image if requested
                if (centerImage)
                {
                    escPosRaster.Append("\u001Ba\u0001"); // Center alignment
                }
                
                // Set line spacing to 0 for seamless raster printing
                escPosRaster.Append("\u001B3\u0000");
                
                // Process image in vertical chunks of 8 lines
                int totalLines = 0;
                // Rows are sent in bands of at most 8, each with its own GS v 0 header: a 192-row
                // image gives 24 full bands, and a 100-row image gives 12 bands of 8 and a final
                // band of 4.
                for (int y = 0; y < monochromeBitmap.Height; y += 8)
                {
                    int lineCount = Math.Min(8, monochromeBitmap.Height - y);
                    
                    // Calculate bytes needed per line (width in bytes)
                    int bytesPerLine = (monochromeBitmap.Width + 7) / 8;
                    
                    // The band buffer holds lineCount rows back to back, each bytesPerLine long;
                    // at 384 dots wide that is 48 bytes per row and 384 bytes for a full band.
                    var lineData = new byte[bytesPerLine * lineCount];
                    
                    // Extract line data for each of the 8 lines
                    for (int lineOffset = 0; lineOffset < lineCount; lineOffset++)
                    {
                        var lineBytes = GetRasterLineData(monochromeBitmap, y + lineOffset);
                        // Each row lands at its own offset in the band; an empty row array would
                        // copy nothing and leave that row as zero bits, which print nothing.
                        Array.Copy(lineBytes, 0, lineData, lineOffset * bytesPerLine, lineBytes.Length);
                    }
                    
                    // Add raster command: normal density with proper dimensions
                    escPosRaster.Append("\x1Dv0"); // GS v 0 - raster mode
                    escPosRaster.Append("\x00"); // m = 0 (normal)
                    // For a 384-dot width, 48 bytes per row gives xL 48 and xH 0.
                    escPosRaster.Append((char)(bytesPerLine % 256)); // xL = width low byte
                    escPosRaster.Append((char)(bytesPerLine / 256)); // xH = width high byte
                    // The band height is at most 8, so yL carries it all and yH is always 0.
                    escPosRaster.Append((char)(lineCount % 256)); // yL = height low byte  
                    escPosRaster.Append((char)(lineCount / 256)); // yH = height high byte
                    
                    // Add image data
                    foreach (byte b in lineData)
                    {
                        // Each byte becomes one char so the data survives inside the string until
                        // encoding.
                        escPosRaster.Append((char)b);
                    }
                    
                    totalLines += lineCount;
                }
                
                // Reset alignment if we centered
                if (centerImage)
                {
                    escPosRaster.Append("\u001Ba\u0000"); // Left alignment
                }
                
                // Reset line spacing to default
                escPosRaster.Append("\u001B2");
                // The line feed ends the image block, so text after the tag starts on a fresh line
                // with default spacing.
                escPosRaster.Append("\n");
                
                return escPosRaster.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error("ConvertBitmapToEscPosRaster failed", ex);
                // Any failure yields an empty string, which callers splice in place of the tag.
                return "";
            }
        }

        /// <summary>
        /// Converts a color/grayscale bitmap to monochrome using a fixed threshold
        /// </summary>
        private static Bitmap ConvertToMonochrome(Bitmap original)
        {
            // The returned bitmap is new, and the caller owns and disposes it.
            if (original == null)
                throw new ArgumentNullException(nameof(original));
                
            // Create monochrome bitmap
            var monochrome = new Bitmap(original.Width, original.Height);
            
            // Convert to grayscale and apply threshold
            for (int y = 0; y < original.Height; y++)
            {
                for (int x = 0; x < original.Width; x++)
                {
                    // Pixels are read and written one call at a time; a 384x192 image makes 73,728
                    // GetPixel and SetPixel calls each. Pure red (255,0,0) gives gray 76 and
                    // becomes black, pure yellow (255,255,0) gives 225 and becomes white, and a
                    // gray of exactly 128 is not above the threshold, so it turns black. Alpha is
                    // ignored, so a transparent pixel is judged by its stored RGB values.
                    var pixel = original.GetPixel(x, y);
                    
                    // Convert to grayscale using weighted average (matches human eye perception)
                    int gray = (int)(pixel.R * 0.299 + pixel.G * 0.587 + pixel.B * 0.114);
                    
                    // Set monochrome pixel (threshold at 128)
                    var monoPixel = gray > 128 ? Color.White : Color.Black;
                    monochrome.SetPixel(x, y, monoPixel);
                }
            }
            
            // Only pure black and white pixels remain, which GetRasterLineData relies on.
            return monochrome;
        }

        /// <summary>
        /// Extracts bit data for a single raster line
        /// </summary>
        private static byte[] GetRasterLineData(Bitmap bitmap, int y)
        {
            // An out-of-range row or null bitmap returns an empty array instead of throwing.
            if (bitmap == null || y < 0 || y >= bitmap.Height)
                return Array.Empty<byte>();
            
            int width = bitmap.Width;
            // Rows are padded to whole bytes: 384 dots need 48 bytes, while 385 dots need 49, with
            // the low 7 bits of the last byte left at zero.
            int bytesPerLine = (width + 7) / 8;
            var lineBytes = new byte[bytesPerLine];
            
            for (int x = 0; x < width; x++)
            {
                // The bitmap holds only pure black and white, whose brightness is 0 and 1, so the
                // 0.5 test reproduces the monochrome threshold exactly.
                var pixel = bitmap.GetPixel(x, y);
                
                // Use brightness to determine if bit should be set (black = 1)
                bool isBlack = pixel.GetBrightness() < 0.5;
                
                if (isBlack)
                {
                    // Bits are packed most significant first: x = 10 falls in byte 1 at bit 5,
                    // which sets 0x20.
                    int byteIndex = x / 8;
                    int bitIndex = 7 - (x % 8);
                    lineBytes[byteIndex] |= (byte)(1 << bitIndex);
                }
            }
            
            return lineBytes;
        }

        /// <summary>
        /// Applies STRICT auto-reset formatting after each LF - guarantees bold/emphasized normal state
        /// </summary>
        private static string ApplyAutoResetFormatting(string escPosText)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(escPosText))
                return escPosText;

            Logger.Debug($"ApplyAutoResetFormatting - Processing {escPosText.Length} characters");

            var result = new StringBuilder();
            // The flags record what the text has switched on since the last line feed; they start
            // off, so resets are added only after the text itself enables a style.
            bool isBold = false;
            bool isUnderline = false;
            bool isDoubleSize = false;

            for (int i = 0; i < escPosText.Length; i++)
            {
                char c = escPosText[i];

                // Handle ESC sequences
                if (c == '\x1B' && i + 2 < escPosText.Length)
                {
                    // Every ESC with at least two following characters is treated as a
                    // three-character command. A shorter command such as ESC @ takes the next
                    // character along, which is still copied unchanged, and an ESC among the last
                    // two characters falls through as ordinary text.
                    char next = escPosText[i + 1];
                    char param = escPosText[i + 2];
                    
                    // Add the full sequence
                    result.Append(escPosText.Substring(i, 3));
                    
                    // Track active formatting
                    switch (next)
                    {
                        case 'E': // Bold
                            // Only the byte value 1 counts as on; any other parameter, including
                            // the digit '1', clears the flag.
                            isBold = (param == 0x01);
                            break;
                        case '-': // Underline
                            // Same rule as bold: only the byte value 1 turns the underline flag
                            // on.
                            isUnderline = (param == 0x01);
                            break;
                        case '!': // Character size
                            // Any non-zero ESC ! parameter counts as active and gets reset at the
                            // next line feed.
                            isDoubleSize = (param != 0x00);
                            break;
                    }
                    
                    // Skipping the parameter keeps a parameter byte equal to 10 from being read as
                    // a line feed.
                    i += 2; // Skip the sequence characters
                    continue;
                }

                // Handle GS sequences
                if (c == '\x1D' && i + 2 < escPosText.Length)
                {
                    // Add the full sequence
                    result.Append(escPosText.Substring(i, 3));
                    // GS commands are copied whole without tracking any state, for the same
                    // reason: a parameter byte of 10 must not trigger resets.
                    i += 2; // Skip the sequence characters
                    continue;
                }

                // Handle line feed - apply auto-reset
                if (c == '\n')
                {
                    // Apply reset commands before LF
                    if (isBold)
                    {
                        result.Append("\u001BE\u0000"); // Reset bold
                        isBold = false;
                    }
                    if (isUnderline)
                    {
                        result.Append("\x1B-\x00"); // Reset underline
                        isUnderline = false;
                    }
                    if (isDoubleSize)
                    {
                        // ESC ! 0 resets the whole mode byte that ESC ! set.
                        result.Append("\x1B!\x00"); // Reset character size
                        isDoubleSize = false;
                    }
                    
                    // Add the LF
                    result.Append(c);
                    continue;
                }

                // Regular character
                result.Append(c);
            }

            Logger.Debug($"ApplyAutoResetFormatting completed - Result length: {result.Length}");
            return result.ToString();
        }

        /// <summary>
        /// Ensures cut command is always at the end
        /// </summary>
        private static string EnsureCutAtEnd(string escPosText)
        {
            // Null or empty text gets no cut appended.
            if (string.IsNullOrEmpty(escPosText))
                return escPosText;
            // Any cut variant HasCutCommand recognises, anywhere in the text, counts as present,
            // even if it is not at the end.
            var hasCutCommand = HasCutCommand(escPosText);
            if (!hasCutCommand)
            {
                Logger.Debug("EnsureCutAtEnd - Adding cut command");
                // Appends GS V 0, the same full-cut sequence CleanTextForFallback strips.
                return escPosText + "\x1DV\x00";
            }
            
            Logger.Debug("EnsureCutAtEnd - Cut command already present");
            return escPosText;
        }

        /// <summary>
        /// Checks if text contains any cut commands
        /// </summary>
        private static bool HasCutCommand(string text)
        {
            // Null or empty text has no cut.
            if (string.IsNullOrEmpty(text))
                return false;
                
            // Looks for GS V with parameters 0, 1, 'A', 'B', '0' or '1', and for ESC i and ESC m,
            // using ordinal substring search with no command parsing.
            var hasCutCommand = text.Contains("\x1DV\x00") ||
                               text.Contains("\x1DV\x01") ||
                               text.Contains("\x1DVA") ||
                               text.Contains("\x1DVB") ||
                               text.Contains("\x1DV0") ||
                               text.Contains("\x1DV1") ||
                               text.Contains("\x1Bi") ||
                               text.Contains("\x1Bm");
                               
            Logger.Debug($"HasCutCommand - Found cut command: {hasCutCommand}");
            return hasCutCommand;
        }

        /// <summary>
        /// Cleans text for fallback printing by removing all ESC/POS commands
        /// </summary>
        private static string CleanTextForFallback(string escPosText)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(escPosText))
                return escPosText;

            Logger.Debug($"CleanTextForFallback - Cleaning {escPosText.Length} characters");

            try
            {
                // Remove all ESC/POS sequences
                var cleanText = escPosText;

                // Remove common ESC/POS commands
                cleanText = cleanText.Replace("\x1B@", ""); // Initialize
                // Whole sequences are removed before the control-character filter because their
                // parameters can be printable: with the filter alone, ESC a 1 would lose ESC and
                // the 1 byte but leave the letter 'a' on the page.
                cleanText = cleanText.Replace("\u001BE\u0001", ""); // Bold on
                cleanText = cleanText.Replace("\u001BE\u0000", ""); // Bold off
                cleanText = cleanText.Replace("\u001Ba\u0000", ""); // Left align
                cleanText = cleanText.Replace("\u001Ba\u0001", ""); // Center align
                cleanText = cleanText.Replace("\u001Ba\u0002", ""); // Right align
                // The full and partial cuts appended or recognised elsewhere are removed here, so
                // the fallback job does not carry their V letters.
                cleanText = cleanText.Replace("\x1DV\x00", ""); // Cut paper
                cleanText = cleanText.Replace("\x1DV\x01", ""); // Partial cut

                // Remove non-printable characters
                var result = "";
                // Keeps characters from 32 upward plus LF, CR and tab; values 128–255 pass this
                // test as well.
                foreach (char c in cleanText)
                {
                    if (c >= 32 || c == '\n' || c == '\r' || c == '\t')
                    {
                        result += c;
                    }
                }

                Logger.Debug($"CleanTextForFallback completed - Result length: {result.Length}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("CleanTextForFallback failed", ex);
                // On any failure the text goes to the fallback printer unstripped.
                return escPosText;
            }
        }

        /// <summary>
        /// Sends ESC/POS text directly to printer
        /// </summary>
        private static bool SendEscPosToPrinter(string printerName, string escPosText)
        {
            // Both name and data must be non-empty; an empty name is what a failed default-printer
            // lookup produces.
            if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(escPosText))
            {
                Logger.Error($"SendEscPosToPrinter - Invalid parameters: PrinterName='{printerName}', TextLength={escPosText?.Length ?? 0}", null);
                return false;
            }

            Logger.Info($"SendEscPosToPrinter started - Printer: '{printerName}', DataLength: {escPosText.Length}");

            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                // Open printer
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    // An unknown or unreachable printer fails at OpenPrinter; no document has
                    // started, so nothing needs ending.
                    Logger.Error($"SendEscPosToPrinter - Failed to open printer: '{printerName}'", null);
                    return false;
                }

                Logger.Info($"SendEscPosToPrinter - Successfully opened printer: '{printerName}'");

                // Start document
                var di = new DOCINFOA { pDocName = "ESC/POS Print Job", pDataType = "RAW" };
                // On failure here no document is open, so the method just returns, and the finally
                // block still closes the handle.
                if (!StartDocPrinter(hPrinter, 1, di))
                {
                    Logger.Error("SendEscPosToPrinter - Failed to start document", null);
                    return false;
                }

                // A page failure ends the already-started document before returning, so the
                // spooler is not left with an open job.
                if (!StartPagePrinter(hPrinter))
                {
                    Logger.Error("SendEscPosToPrinter - Failed to start page", null);
                    EndDocPrinter(hPrinter);
                    return false;
                }

                // Convert text to bytes and send raw using ISO-8859-1 encoding
                byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(escPosText);
                // ISO-8859-1 maps each char 0–255 to the byte of the same value, one byte per
                // char, so raster chars come out as their original bytes. WritePrinter needs a
                // pointer, hence the copy into unmanaged memory.
                IntPtr pBytes = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, pBytes, bytes.Length);

                // The result is WritePrinter's return value; the written count is only logged, not
                // compared with the length.
                bool success = WritePrinter(hPrinter, pBytes, bytes.Length, out int written);
                Logger.Info($"SendEscPosToPrinter - WritePrinter result: {success}, BytesWritten: {written}/{bytes.Length}");
                
                // The buffer is freed only after WritePrinter returns; page and document are then
                // closed in reverse order of opening.
                Marshal.FreeHGlobal(pBytes);
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);

                Logger.Info($"SendEscPosToPrinter completed - Success: {success}");
                return success;
            }
            catch (Exception ex)
            {
                Logger.Error("SendEscPosToPrinter failed with exception", ex);
                return false;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, whenever OpenPrinter
                // produced a handle.
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }
            }
        }

        /// <summary>
        /// Sends simple text to printer as fallback
        /// </summary>
        public static bool SendSimpleTextToPrinter(string printerName, string text)
        {
            // Both the name and the text must be non-empty, matching the raw path's check.
            if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(text))
            {
                Logger.Error($"SendSimpleTextToPrinter - Invalid parameters: PrinterName='{printerName}', TextLength={text?.Length ?? 0}", null);
                return false;
            }

            Logger.Info($"SendSimpleTextToPrinter started - Printer: '{printerName}', TextLength: {text.Length}");

            try
            {
                var printDoc = new PrintDocument();
                printDoc.PrinterSettings.PrinterName = printerName;

                // An unknown name is rejected here through IsValid rather than by an exception
                // when it is assigned.
                if (!printDoc.PrinterSettings.IsValid)
                {
                    Logger.Error($"SendSimpleTextToPrinter - Invalid printer: '{printerName}'", null);
                    return false;
                }

                Logger.Info($"SendSimpleTextToPrinter - Printer validation successful: '{printerName}'");

                // Simple print implementation
                printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                // The handler draws the whole text at the top-left in one call and never sets
                // HasMorePages, so the job is one page and text beyond it is not printed.
                printDoc.PrintPage += (sender, e) =>
                {
                    // The font is created and disposed within each page event.
                    using var font = new Font("Courier New", 10);
                    if (e.Graphics != null)
                    {
                        e.Graphics.DrawString(text, font, Brushes.Black, 0, 0);
                    }
                };

                printDoc.Print();
                Logger.Info($"SendSimpleTextToPrinter completed successfully");
                // True means Print returned without an exception.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("SendSimpleTextToPrinter failed with exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets list of available printers
        /// </summary>
        public static string GetLocalPrintersJson()
        {
            Logger.Info("GetLocalPrintersJson started");
            
            try
            {
                var printerList = new List<string>();

                // InstalledPrinters lists the names known to the local spooler; the result is a
                // plain JSON array of strings, which the naming policy leaves untouched.
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    try
                    {
                        printerList.Add(printerName);
                        Logger.Debug($"GetLocalPrintersJson - Found printer: '{printerName}'");
                    }
                    catch (Exception ex)
                    {
                        // Skip invalid printer names
                        Logger.Warning($"GetLocalPrintersJson - Skipped invalid printer: {ex.Message}");
                    }
                }

                Logger.Info($"GetLocalPrintersJson completed - Found {printerList.Count} printers");
                return JsonSerializer.Serialize(printerList, _jsonOptions);
            }
            catch (Exception ex)
            {
                Logger.Error("GetLocalPrintersJson failed", ex);
                // On failure the shape changes to an object with an error property, so callers
                // must check whether they received an array.
                var errorResponse = new { error = ex.Message };
                return JsonSerializer.Serialize(errorResponse, _jsonOptions);
            }
        }

        /// <summary>
        /// Tests printer connectivity
        /// </summary>
        public static string TestPrinter(string printerName)
        {
            Logger.Info($"TestPrinter started - Printer: '{printerName}'");
            
            try
            {
                // A new PrinterSettings starts on the default printer, so a null or empty name
                // reports the default.
                var printerSettings = new PrinterSettings();
                
                if (!string.IsNullOrEmpty(printerName))
                {
                    printerSettings.PrinterName = printerName;
                }

                // For a name that matches no installed printer, isValid comes back false.
                var result = new
                {
                    printerName = printerSettings.PrinterName,
                    isValid = printerSettings.IsValid,
                    isDefaultPrinter = printerSettings.IsDefaultPrinter,
                    canDuplex = printerSettings.CanDuplex,
                    supportsColor = printerSettings.SupportsColor,
                    maximumCopies = printerSettings.MaximumCopies,
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                Logger.Info($"TestPrinter completed - Printer: '{printerSettings.PrinterName}', Valid: {printerSettings.IsValid}, Default: {printerSettings.IsDefaultPrinter}");
                return JsonSerializer.Serialize(result, _jsonOptions);
            }
            catch (Exception ex)
            {
                Logger.Error($"TestPrinter failed for printer '{printerName}'", ex);
                // A null name is reported as default in the error object.
                var errorResponse = new { error = ex.Message, printerName = printerName ?? "default" };
                return JsonSerializer.Serialize(errorResponse, _jsonOptions);
            }
        }
    }
}
