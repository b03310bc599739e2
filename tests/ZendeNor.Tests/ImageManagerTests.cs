/*
 * Checks the slideshow image manager from end to end. Each test empties the CustomerScreen/Images
 * folder under the app directory, writes files into it, starts the app and opens the hosted
 * manager through the Manage Images button. Cards reads the file name on each image card and Files
 * reads the folder itself, so both the view and the disk are compared. Confirmation dialogs and
 * the file picker are answered through app.Answer, which returns the prompt that was shown.
 */
using Microsoft.Maui.Controls;
using QuabeFen;
using Xunit;

namespace ZendeNor.Tests;

/// <summary>Job 9: the slideshow images, managed in the page that MainPage hosts in its settings overlay.</summary>
public class ImageManagerTests
{
    /// <summary>
    /// Folder under the app directory that the manager lists and writes images to.
    /// </summary>
    private static readonly string Images = Path.Combine(AppRun.ExeDir, "CustomerScreen", "Images");

    private static void EmptyImages()
    {
        // Deletes recursively and then recreates the folder, so every test starts empty whatever
        // earlier runs left.
        if (Directory.Exists(Images)) Directory.Delete(Images, true);
        Directory.CreateDirectory(Images);
    }

    /// <summary>
    /// File names only, sorted, so comparisons do not depend on the order the file system returns
    /// them in.
    /// </summary>
    private static string[] Files(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();

    /// <summary>
    /// Each image card is a Border whose content layout holds the file name as its first Label; a
    /// card without a Label would throw.
    /// </summary>
    private static string[] Cards(ImageManagementPage page) => page.FindByName<FlexLayout>("ImagesContainer").Children
        .OfType<Border>().Select(b => ((Layout)b.Content).Children.OfType<Label>().First().Text).ToArray();

    private static async Task<(AppRun app, ImageManagementPage page)> OpenManager()
    {
        // Validation is marked as passed and the language set to English before start, so the
        // manager opens without the check screens and its texts match the English strings asserted
        // below.
        var app = AppRun.Start(() => { StartupValidator.SaveValidationSuccess(); AppSettings.Set("AppLanguage", "en"); });
        await app.OnUi(() => app.MainPage.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "Manage Images").SendClicked());
        // The manager page is read from the private MainPage field that hosts it.
        return (app, app.Field<ImageManagementPage>("_embeddedImageManagerPage"));
    }

    [Fact]
    public async Task HostedManagerListsImages_DeletesOne_RemovesAllOnlyWhenAnsweredYes()
    {
        EmptyImages();
        // Only the names and extensions drive the listing; the file content is not checked.
        File.WriteAllBytes(Path.Combine(Images, "a.png"), new byte[] { 0x89, 0x50 });
        File.WriteAllBytes(Path.Combine(Images, "b.jpg"), new byte[] { 0xFF, 0xD8 });
        var (app, page) = await OpenManager();
        using var _ = app;
        Assert.Equal(new[] { "a.png", "b.jpg" }, await app.OnUi(() => Cards(page)));

        // MainPage's own questions, presented by the host and answered on the console as the user would.
        var removeAll = page.FindByName<Button>("RemoveAllButton");
        await app.OnUi(() => removeAll.SendClicked());
        // Remove All asks about every listed file in one question, joining the names with a comma;
        // answering Cancel must keep both.
        Assert.Equal("[MainPage] alert: Confirm Delete: Are you sure you want to delete the image 'a.png, b.jpg'? [Delete] [Cancel]", app.Answer("Cancel"));
        // Each card's delete button carries the image's full path as CommandParameter.
        await app.OnUi(() => page.Content.GetVisualTreeDescendants().OfType<Button>().First(b => b.CommandParameter as string == Path.Combine(Images, "a.png")).SendClicked());
        Assert.Contains("'a.png'", app.Answer("Delete"));
        Assert.StartsWith("[MainPage] alert: Success: ", app.Answer("OK"));
        // The card list updates asynchronously, so the test polls on the UI thread until only
        // b.jpg is left.
        await app.UntilUi(() => Cards(page).SequenceEqual(new[] { "b.jpg" }));
        Assert.Equal(new[] { "b.jpg" }, Files(Images));

        await app.OnUi(() => removeAll.SendClicked());
        Assert.Contains("'b.jpg'", app.Answer("Delete"));
        app.Answer("OK");
        // With no images left, Remove All hides and the container shows one label with the
        // localized empty text.
        await app.UntilUi(() => !removeAll.IsVisible && Cards(page).Length == 0);
        Assert.Empty(Files(Images));
        Assert.Equal(LocalizationHelper.GetText("NoImagesUploaded", "en"), await app.OnUi(() => page.FindByName<FlexLayout>("ImagesContainer").Children.OfType<Label>().Single().Text));
    }

    [Fact]
    public async Task UploadCopiesOnlyPickedImages_ListingTakesTheSlideshowExtensions_MissingFileIsNotFound()
    {
        EmptyImages();
        var source = Directory.CreateTempSubdirectory().FullName;
        // Mixed case and a non-image are picked: only photo.JPG and clip.webp should be copied, so
        // the extension check ignores case and notes.txt is dropped.
        string[] picked = { "photo.JPG", "clip.webp", "notes.txt" };
        foreach (var name in picked) File.WriteAllText(Path.Combine(source, name), name);
        // A non-image that is already in the folder must not be listed either.
        File.WriteAllText(Path.Combine(Images, "readme.md"), "");

        var (app, page) = await OpenManager();
        using (app)
        {
            await app.OnUi(() => page.FindByName<Button>("UploadButton").SendClicked());
            // The answer given to the file picker is the chosen paths joined by '|'.
            Assert.StartsWith("[FilePicker] pick: Select image files", app.Answer(string.Join("|", picked.Select(n => Path.Combine(source, n)))));
            Assert.StartsWith("[MainPage] alert: Success: ", app.Answer("OK"));
            await app.UntilUi(() => Cards(page).SequenceEqual(new[] { "clip.webp", "photo.JPG" }));
        }
        // The copied file keeps its content, which is its own name.
        Assert.Equal("photo.JPG", File.ReadAllText(Path.Combine(Images, "photo.JPG")));
        Assert.Equal(new[] { "clip.webp", "photo.JPG" }, FileManager.GetImageFiles().Select(Path.GetFileName));

        // Picking only non-images returns false, a count of 0 and a message.
        Assert.Equal((false, 0, "No images uploaded"), await FileManager.UploadCustomImagesAsync(new[] { Path.Combine(source, "notes.txt") }));
        // Deleting a path that does not exist reports false and names the missing file.
        var (deleted, message) = await FileManager.DeleteCustomImageAsync(Path.Combine(Images, "gone.png"));
        Assert.False(deleted);
        Assert.Equal("Not found: gone.png", message);
    }
}
