/*
 * Runs the AR6Bridge.exe launcher as a child process, with STANDIN_PRINTERS pointing at a fresh
 * temporary folder, and checks its exit code, its standard output and the job files in the printer
 * subfolders. A successful print leaves the decoded Base64 bytes as the only file in that
 * printer's folder. Bad Base64, an unknown printer, a missing printer name and the scan command
 * each end with exit code 1, and none of them writes a job.
 */
using System.Diagnostics;
using Xunit;

namespace ZendeNor.Tests;

// AR6Bridge as the app runs it: the AR6Bridge.exe launcher beside the app (here the tests' bin folder), under Mono.
public class AR6BridgeTests
{
    static readonly string Printers = Directory.CreateTempSubdirectory("ar6-printers").FullName;

    static (int code, string output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AR6Bridge.exe")) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["STANDIN_PRINTERS"] = Printers;
        using var p = Process.Start(psi);
        var output = p.StandardOutput.ReadToEnd();
        // The output is read to the end before waiting, so a full pipe buffer cannot stall the
        // child while the test waits for it.
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void PrintDocument_FromBase64File_PrintsJobAndExits0()
    {
        var printer = Directory.CreateDirectory(Path.Combine(Printers, "P1")).FullName;
        var file = Path.Combine(Printers, "doc.txt");
        File.WriteAllText(file, Convert.ToBase64String("report bytes"u8.ToArray()));

        var (code, output) = Run("printdocument", file, "P1");

        Assert.Equal(0, code);
        Assert.Contains("Print() result in WinForms: True", output);
        Assert.Equal("report bytes"u8.ToArray(), File.ReadAllBytes(Assert.Single(Directory.GetFiles(printer))));
    }

    [Fact]
    public void NoArguments_Exits0() => Assert.Equal(0, Run().code);

    [Fact]
    public void Failures_Exit1()
    {
        Directory.CreateDirectory(Path.Combine(Printers, "P2"));
        Assert.Equal(1, Run("printdocument", "not*base64", "P2").code);
        Assert.Equal(1, Run("printdocument", Convert.ToBase64String("x"u8.ToArray()), "NOPE").code);
        Assert.Equal(1, Run("printdocument", "eA==").code);
        Assert.Equal(1, Run("scan").code);
        Assert.Empty(Directory.GetFiles(Path.Combine(Printers, "P2")));
    }
}
