// Stand-in for what WinUI presents for a MAUI app (Linux build only): alerts and action sheets (MAUI's keyed
// services "Microsoft.Maui.Controls.DisplayAlert" / "DisplayActionSheet"), the file picker (MAUI Essentials'
// Windows FilePicker, PickOptions and FilePickerFileType, whose plain net10.0 build throws) and the system browser
// (Browser's internal SetDefault). They are presented on the stand-in's console: each prints one line, and the
// next typed line answers it (an alert: its accept or cancel button; a sheet: one of its buttons; the picker: the
// chosen file paths, separated by '|').
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace Microsoft.Maui
{
    /// <summary>The app's services, with the host's alert and action-sheet presenters.</summary>
    internal sealed class StandInDialogs : IKeyedServiceProvider
    {
        private readonly IServiceProvider _app;

        internal StandInDialogs(IServiceProvider app) { _app = app; }

        public object GetService(Type serviceType) => _app.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)AlertAsync,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)ActionSheetAsync,
            _ => (_app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}");

        private static async Task<bool> AlertAsync(Page page, AlertArguments alert)
        {
            var answer = await StandInConsole.Ask(page.GetType().Name, "alert",
                $"{alert.Title}: {alert.Message}{(alert.Accept == null ? "" : $" [{alert.Accept}]")} [{alert.Cancel}]");
            return alert.Accept != null && answer.Trim() == alert.Accept;
        }

        private static async Task<string> ActionSheetAsync(Page page, ActionSheetArguments sheet)
        {
            var buttons = sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).Where(b => b != null).ToList();
            var answer = (await StandInConsole.Ask(page.GetType().Name, "sheet", sheet.Title + string.Concat(buttons.Select(b => $" [{b}]")))).Trim();
            return buttons.Contains(answer) ? answer : sheet.Cancel;
        }
    }

    internal sealed class StandInBrowser : ApplicationModel.IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, ApplicationModel.BrowserLaunchOptions options)
        {
            StandInConsole.Print("Browser", "open", uri.AbsoluteUri);
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Maui.Storage
{
    public class FilePickerFileType
    {
        public static readonly FilePickerFileType Images = new(".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp");
        private readonly string[] _extensions;
        private FilePickerFileType(params string[] extensions) { _extensions = extensions; }
        public override string ToString() => string.Join(" ", _extensions);
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
        public FilePickerFileType FileTypes { get; set; }
    }

    public sealed class FilePicker
    {
        public static FilePicker Default { get; } = new();

        /// <summary>The chosen files, or none when the typed line is empty.</summary>
        public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
        {
            var answer = await StandInConsole.Ask("FilePicker", "pick", $"{options?.PickerTitle} ({options?.FileTypes})");
            return answer.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(p => new FileResult(p)).ToList();
        }
    }
}
