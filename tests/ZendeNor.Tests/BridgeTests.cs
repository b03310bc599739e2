/*
 * Each test starts the app with saved settings that point it at the local site's pos page, turn on
 * full logging and mark startup validation as passed, then waits for the line that reports this
 * navigation. Requests go to the app's input as JSON lines, each with a new counter id, and each
 * answer is found by that id among the app's post lines. A print job is read as the single file in
 * a printer folder, decoded as Latin-1 so that each byte maps to one character. Printer deletes
 * and recreates the folder, so files left by earlier tests cannot count.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Text.Json;
using QuabeFen;
using QuabeFen.Services;
using Xunit;

namespace ZendeNor.Tests;

/// <summary>Job 11: the page's requests through MauiWebView2Handler's message path, answers read from what it posts;
/// PrinterService's ESC/POS rules through its own print methods. Printers are folders under AppRun.PrintersDir.</summary>
public class BridgeTests
{
    /// <summary>
    /// Static and raised with Interlocked, so request ids are unique across all the tests in the
    /// process.
    /// </summary>
    private static int _id;

    private static AppRun Start()
    {
        var app = AppRun.Start(() =>
        {
            AppSettings.Set("LastUrl", AppRun.Site + "pos");
            AppSettings.Set("EnableFullLogging", true); // app.Log
            StartupValidator.SaveValidationSuccess();
        });
        app.WaitFor(s => s == $"[MainPage] navigated: {AppRun.Site}pos true");
        return app;
    }

    /// <summary>Posts `{id, method, params}` as the page's callNative does and returns the answer's result.</summary>
    private static JsonElement Ask(AppRun app, string method, params string[] args)
    {
        var id = Interlocked.Increment(ref _id);
        app.Send(JsonSerializer.Serialize(new { id, method, @params = args }));
        // Matches only the posted answer whose JSON begins with this id, and allows up to 60
        // seconds for it.
        var line = app.WaitFor(s => s.StartsWith($"[MainPage] post: {{\"id\":{id},"), 60000);
        return JsonDocument.Parse(line["[MainPage] post: ".Length..]).RootElement.GetProperty("result");
    }

    private static string Package(int type, string printer = "", string content = "") =>
        JsonSerializer.Serialize(new { PackType = type, PrinterName = printer, Content = content });

    private static string Printer(string name)
    {
        var dir = Path.Combine(AppRun.PrintersDir, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return Directory.CreateDirectory(dir).FullName;
    }

    private static string Job(string dir) => Encoding.Latin1.GetString(File.ReadAllBytes(Assert.Single(Directory.GetFiles(dir))));

    /// <summary>The one job a print call left in a fresh printer folder.</summary>
    private static string Printed(Action<string> print)
    {
        var dir = Printer("R");
        print("R");
        return Job(dir);
    }

    [Fact]
    public void ProcessPackage_SendToPrinter_PrintsFormattedReceipt_UnknownPrinterFails()
    {
        using var app = Start();
        var p1 = Printer("P1");
        // Package type 2 prints text: ESC E 1 opens bold, and the job shows ESC E 0 added just
        // before the line feed.
        var result = Ask(app, "ProcessPackage", Package(2, "P1", "\u001bE\u0001Total\n"));
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("\u001bE\u0001Total\u001bE\u0000\n", Job(p1));

        Assert.False(Ask(app, "ProcessPackage", Package(2, "NOPE", "Total\n")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void ProcessPackages_PrintsEachPackage()
    {
        using var app = Start();
        var (p1, p2) = (Printer("P1"), Printer("P2"));
        // Types 2 and 7 both print text, each to its own printer, and successCount counts the
        // packages that printed.
        var packages = JsonSerializer.Serialize(new[] { new { PackType = 2, PrinterName = "P1", Content = "One\n" }, new { PackType = 7, PrinterName = "P2", Content = "Two\n" } });
        var result = Ask(app, "ProcessPackages", packages);
        Assert.Equal(2, result.GetProperty("successCount").GetInt32());
        Assert.Equal("One\n", Job(p1));
        Assert.Equal("Two\n", Job(p2));
    }

    [Fact]
    public void PrintReport_RunsAR6Bridge_SuccessFollowsItsExitCode()
    {
        using var app = Start();
        var p2 = Printer("P2");
        var document = Convert.ToBase64String("report document"u8.ToArray());
        // Type 3 passes the Base64 document to AR6Bridge; the printer folder receives the decoded
        // bytes, and an unknown printer makes the request fail.
        Assert.True(Ask(app, "ProcessPackage", Package(3, "P2", document)).GetProperty("success").GetBoolean());
        Assert.Equal("report document", Job(p2));

        Assert.False(Ask(app, "ProcessPackage", Package(3, "NOPE", document)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void OtherRequests_AnswerAsTheCodeSays()
    {
        using var app = Start();
        var p1 = Printer("P1");
        var printText = Ask(app, "PrintText", "Hi\n", "P1");
        Assert.True(printText.GetProperty("success").GetBoolean());
        Assert.Equal("Hi\n", Job(p1));

        // Each line checks one answer: empty content, type 9's version, type 0, type 4's refusal,
        // a missing file for type 11, and the printer list for type 5 and GetPrinters.
        Assert.Equal("No content to print", Ask(app, "ProcessPackage", Package(2, "P1")).GetProperty("error").GetString());
        Assert.Equal(typeof(MainPage).Assembly.GetName().Version.ToString(), Ask(app, "ProcessPackage", Package(9)).GetProperty("version").GetString());
        Assert.Equal("Unknown package type received", Ask(app, "ProcessPackage", Package(0)).GetProperty("message").GetString());
        Assert.Equal("Unknown PackType: ExecuteFile", Ask(app, "ProcessPackage", Package(4)).GetProperty("error").GetString());
        Assert.StartsWith("File not found: ", Ask(app, "ProcessPackage", Package(11, "P1", "missing.pdf")).GetProperty("error").GetString());
        Assert.Equal(PrinterService.GetLocalPrintersJson(), Ask(app, "ProcessPackage", Package(5)).GetProperty("printers").GetString());
        Assert.Equal(JsonDocument.Parse(PrinterService.GetLocalPrintersJson()).RootElement.GetRawText(), Ask(app, "GetPrinters").GetRawText());
        Assert.Equal("Unknown method: Nope", Ask(app, "Nope").GetProperty("error").GetString());
        // None of those requests printed, so P1 still holds only the PrintText job.
        Assert.Single(Directory.GetFiles(p1));

        // A page of another origin in the browser gets no answer and prints nothing
        app.OnUi(() => app.Field<Microsoft.Maui.Controls.WebView>("MainWebView").Source = "data:text/html,other").Wait();
        app.WaitFor(s => s.StartsWith("[MainPage] navigated: data:text/html,other"));
        app.Send(JsonSerializer.Serialize(new { id = 0, method = "PrintText", @params = new[] { "Hi\n", "P1" } }));
        // Waiting for the log line shows that the message was read and refused before the folder
        // is checked for a second job.
        AppRun.Until(() => app.Log.Contains("WebMessageReceived - Message from 'data:text/html,other' ignored"), 20000, "the refusal");
        Assert.Single(Directory.GetFiles(p1));
    }

    [Fact]
    public void GdiPrinting_GoesThroughTheCupsQueue_IntoItsPrinterFolder()
    {
        // The cups-pdf queue PDF (README, .ci/run) writes each job as a PDF file into the printer folder PDF.
        using var app = Start();
        var pdf = Printer("PDF");
        Assert.Contains("PDF", Ask(app, "GetPrinters").EnumerateArray().Select(p => p.GetString()));
        Assert.True(Ask(app, "TestPrinter", "PDF").GetProperty("isValid").GetBoolean());

        // A minimal two-page PDF: the catalog, the page tree and two page objects, with an xref
        // table of each object's starting offset.
        var objects = new[] { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2/Resources<<>>>>", "<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>", "<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>" };
        var document = new StringBuilder("%PDF-1.4\n");
        var xref = new StringBuilder("xref\n0 5\n0000000000 65535 f \n");
        // The offset is taken before the object is appended, so each xref entry points at the
        // start of its own object.
        for (var i = 0; i < 4; i++) { xref.Append($"{document.Length:D10} 00000 n \n"); document.Append($"{i + 1} 0 obj{objects[i]}endobj\n"); }
        // startxref gets the document's length before the xref is appended, which is exactly where
        // the xref begins.
        document.Append($"{xref}trailer<</Size 5/Root 1 0 R>>\nstartxref\n{document.Length}\n%%EOF\n");
        var pdfBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(document.ToString()));
        Assert.True(Ask(app, "ProcessPackage", Package(10, "PDF", pdfBase64)).GetProperty("success").GetBoolean());
        Assert.Equal(2, PdfJobText(pdf).Count(c => c == '\f'));

        // With no printer folder PrintText's RAW path fails, and its plain-text fallback prints through the queue.
        Directory.Delete(pdf, true);
        Assert.True(Ask(app, "PrintText", "Hello CUPS\n", "PDF").GetProperty("success").GetBoolean());
        Assert.Contains("Hello CUPS", PdfJobText(pdf));
    }

    /// <summary>The text of the one PDF job in a folder (a form feed ends each page), once the job is whole.</summary>
    private static string PdfJobText(string dir)
    {
        string text = null;
        AppRun.Until(() =>
        {
            // Returns false until the folder holds exactly one file; the list pattern binds that
            // file.
            if (!Directory.Exists(dir) || Directory.GetFiles(dir) is not [var file]) return false;
            using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", new[] { file, "-" }) { RedirectStandardOutput = true });
            text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            // A nonzero exit from pdftotext is taken to mean the job is still being written, so
            // polling goes on.
            return pdftotext.ExitCode == 0;
        }, 30000, "a whole PDF job");
        return text;
    }

    [Fact]
    public void AutoReset_ResetsOnlyActiveFormatting_BeforeEachLineFeed()
    {
        var job = Printed(p => PrinterService.PrintEscText("\u001bE\u0001B\u001b-\u0001U\u001b!\u0030S\nplain\n\u001bE\u0002x\n", p));
        // Bold, underline and ESC ! 0x30 are each reset, in the order they were opened, just
        // before the first line feed; the plain line gets nothing, and ESC E 2 gets no reset.
        Assert.Equal("\u001bE\u0001B\u001b-\u0001U\u001b!\u0030S\u001bE\u0000\u001b-\u0000\u001b!\u0000\nplain\n\u001bE\u0002x\n", job);
    }

    [Fact]
    public void Cut_AddedOnlyWhenTheTextHasNone()
    {
        // GS V 0 is appended as a cut when the text has none, while ESC m in the text counts as a
        // cut, so nothing is added.
        Assert.Equal("A\n\u001dV\u0000", Printed(p => PrinterService.PrintEscTextAsyncWithImageReady("A\n", p)));
        Assert.Equal("A\n\u001bm", Printed(p => PrinterService.PrintEscTextAsyncWithImageReady("A\n\u001bm", p)));
        // Even though the printer is unknown, the answer still reports that GS V B was found as an
        // existing cut.
        var answer = JsonDocument.Parse(PrinterService.PrintEscText("A\n\u001dVB\u0010", "NOPE")).RootElement;
        Assert.True(answer.GetProperty("existingCutDetected").GetBoolean());
    }

    [Fact]
    public void ImageTag_PrintsAsRasterBands_UntouchedByFormatting()
    {
        // 80 pixels wide: 10 bytes a row, so every band header holds a 0x0A (a line feed) as its width.
        using var bitmap = new Bitmap(80, 12);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.Black);
        using var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var tag = "<" + Convert.ToBase64String(png.ToArray()) + ">";

        var raster = PrinterService.PreprocessReceiptImages(tag);
        // The 12 rows come out as bands of 8 rows and then 4 rows, each headed by GS v 0, mode 0,
        // a width of 10 bytes and the band's height.
        Assert.Contains("\u001dv0\u0000\n\u0000\u0008\u0000", raster);
        Assert.Contains("\u001dv0\u0000\n\u0000\u0004\u0000", raster);

        var job = Printed(p => PrinterService.PrintEscText("\u001bE\u0001" + tag + "\nEnd\n", p));
        // The raster bytes pass through unchanged despite their 0x0A width byte, and the bold
        // reset goes only before the real line feed after the image.
        Assert.Equal("\u001bE\u0001" + raster + "\u001bE\u0000\nEnd\n", job);
    }

    [Fact]
    public void FallbackText_DropsEscPosCommandsAndControlCharacters()
    {
        var clean = typeof(PrinterService).GetMethod("CleanTextForFallback", BindingFlags.NonPublic | BindingFlags.Static);
        // ESC and GS commands with their arguments and the BEL are dropped, while carriage return,
        // line feed and tab stay, so Hi, C and End remain.
        Assert.Equal("HiC\r\n\tEnd", clean.Invoke(null, new object[] { "\u001b@\u001bE\u0001Hi\u001bE\u0000\u001ba\u0001C\u001dV\u0000\r\n\tEnd\u0007" }));
    }
}
