/*
 * Runs one command-line command inside a hidden Windows Forms window and ends the process with the
 * command's result as its exit code. Main starts the message loop with a form the user does not
 * see. The form's Load handler reads the first argument, sends "printdocument" to the print
 * handler and then calls Environment.Exit, which also ends the loop. The print handler takes a
 * base64 string, or a path to a file holding one, loads it as an ActiveReports document and prints
 * it to the named printer.
 */
using System;
using System.Windows.Forms;

namespace AR6Bridge
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Run in Windows Forms context
            Application.Run(new HiddenWorkerForm(args));
        }
    }

    // Hidden form that carries out the command
    public class HiddenWorkerForm : Form
    {
        private string[] commandArgs;

        public HiddenWorkerForm(string[] args)
        {
            InitializeComponent();
            commandArgs = args;
            // Together with the 1x1 borderless size set in InitializeComponent, this keeps the
            // window off screen and off the taskbar.
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Visible = false;
            
            // Work starts from Load rather than the constructor, so it runs only once
            // Application.Run has the message loop going.
            this.Load += HiddenWorkerForm_Load;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1, 1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "HiddenWorkerForm";
            this.Text = "AR6Bridge";
            this.ResumeLayout(false);
        }

        private async void HiddenWorkerForm_Load(object sender, EventArgs e)
        {
            try
            {
                Console.WriteLine("AR6Bridge WinForms v1.0 - ActiveReports 6 Bridge");
                Console.WriteLine("Running in Windows Forms context...");

                // With no arguments at all, the process exits with code 0 and does nothing.
                if (commandArgs.Length < 1)
                {
                    Environment.Exit(0);
                    return;
                }

                // The match ignores case, so "PrintDocument" also works; any other command gives
                // exit code 1.
                string command = commandArgs[0].ToLower();
                int exitCode = 0;

                if (command == "printdocument")
                {
                    exitCode = HandlePrintDocumentCommand(commandArgs);
                }
                else
                {
                    exitCode = 1;
                }

                Console.WriteLine($"Operation completed with exit code: {exitCode}");
                
                // Give console output time to flush
                await System.Threading.Tasks.Task.Delay(1000);
                
                // Environment.Exit ends the whole process, so Application.Run in Main never
                // returns on its own.
                Environment.Exit(exitCode);
            }
            catch (Exception ex)
            {
                Console.WriteLine("FATAL ERROR: " + ex.Message);
                Console.WriteLine("STACK TRACE: " + ex.StackTrace);
                Environment.Exit(1);
            }
        }

        static int HandlePrintDocumentCommand(string[] args)
        {
            try
            {
                // Three arguments are needed: the command, the document and the printer, e.g.
                // "printdocument doc.txt Printer1".
                if (args.Length < 3)
                {
                    Console.WriteLine("ERROR: PrintDocument requires: base64DocumentBytes, printerName");
                    return 1;
                }

                string documentInput = args[1];
                string printerName = args[2];

                Console.WriteLine("=== WINFORMS ACTIVEREPORTS PRINT TEST ===");
                // This is the argument's character count, not the decoded byte count.
                Console.WriteLine($"Document bytes length: {documentInput.Length}");
                Console.WriteLine("Printer: " + printerName);

                // Handle file path or base64 string
                if (System.IO.File.Exists(documentInput))
                {
                    Console.WriteLine("Reading document from file...");
                    documentInput = System.IO.File.ReadAllText(documentInput);
                }

                byte[] documentBytes = Convert.FromBase64String(documentInput);
                Console.WriteLine($"✅ Decoded {documentBytes.Length} bytes");

                // Load document in Windows Forms context
                var document = new DataDynamics.ActiveReports.Document.Document();
                
                using (var stream = new System.IO.MemoryStream(documentBytes))
                {
                    document.Load(stream);
                    Console.WriteLine($"✅ Document loaded with {document.Pages.Count} pages (WinForms context)");
                }

                // Print through ActiveReports from this context
                Console.WriteLine("=== TESTING ACTIVEREPORTS PRINT IN WINFORMS ===");
                
                // The printer name is set before Print so that the job goes to that printer.
                document.Printer.PrinterName = printerName;
                Console.WriteLine("Printer set to: " + document.Printer.PrinterName);

                bool printResult = document.Print(false, false, false);
                Console.WriteLine($"🎯 ActiveReports Print() result in WinForms: {printResult}");

                // A true result becomes exit code 0, and false becomes 1.
                return printResult ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("PRINT DOCUMENT ERROR: " + ex.Message);
                Console.WriteLine("STACK TRACE: " + ex.StackTrace);
                return 1;
            }
        }
    }
}
