/*
 * Shows a loading page whose message is set on construction and can be replaced later from any
 * thread.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace QuabeFen;

public partial class LoadingPopup : ContentPage
{
    public LoadingPopup(string message)
    {
        InitializeComponent();
        LoadingMessage.Text = message;
    }
    public void UpdateMessage(string message)
    {
        // Queued onto the UI thread, so the text changes after this method returns.
        MainThread.BeginInvokeOnMainThread(() => { LoadingMessage.Text = message; });
    }
}
