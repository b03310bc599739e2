using Microsoft.Maui.Controls;
using QuabeFen;
using Xunit;

namespace ZendeNor.Tests;

/// <summary>Job 9: the slideshow images, managed in the page that MainPage hosts in its settings overlay.</summary>
public class ImageManagerTests
{
    private static readonly string Images = Path.Combine(AppRun.ExeDir, "CustomerScreen", "Images");

    private static void EmptyImages()
    {
        if (Directory.Exists(Images)) Directory.Delete(Images, true);
        Directory.CreateDirectory(Images);
    }

    private static string[] Files(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();

    private static string[] Cards(ImageManagementPage page) => page.FindByName<FlexLayout>("ImagesContainer").Children
        .OfType<Border>().Select(b => ((Layout)b.Content).Children.OfType<Label>().First().Text).ToArray();

    [Fact]
    public async Task HostedManagerListsImages_DeletesOne_RemovesAllOnlyWhenAnsweredYes()
    {
        EmptyImages();
        File.WriteAllBytes(Path.Combine(Images, "a.png"), new byte[] { 0x89, 0x50 });
        File.WriteAllBytes(Path.Combine(Images, "b.jpg"), new byte[] { 0xFF, 0xD8 });
        using var app = AppRun.Start(() => StartupValidator.SaveValidationSuccess());
        await app.OnUi(() => app.MainPage.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "Manage Images").SendClicked());

        var page = (ImageManagementPage)app.Field<ImageManagementPage>("_embeddedImageManagerPage");
        Assert.Equal(typeof(MainPage), page.ConfirmDeleteHandler.Method.DeclaringType.DeclaringType); // MainPage asks
        // The host's side, answered as the user would: the question (it names the images), then the result's OK
        var answers = new Queue<bool>(new[] { false, true, true });
        var asked = new List<string>();
        page.ConfirmDeleteHandler = (path, names) => { asked.Add(names); return Task.FromResult(answers.Dequeue()); };
        page.ShowAlertHandler = (title, message, ok) => Task.CompletedTask;
        Assert.Equal(new[] { "a.png", "b.jpg" }, await app.OnUi(() => Cards(page)));

        var removeAll = page.FindByName<Button>("RemoveAllButton");
        await app.OnUi(() => removeAll.SendClicked()); // answered no
        Assert.Equal(new[] { "a.png, b.jpg" }, asked);
        Assert.Equal(new[] { "a.png", "b.jpg" }, Files(Images));

        await app.OnUi(() => page.Content.GetVisualTreeDescendants().OfType<Button>().First(b => b.CommandParameter as string == Path.Combine(Images, "a.png")).SendClicked());
        await app.UntilUi(() => Cards(page).SequenceEqual(new[] { "b.jpg" }));
        Assert.Equal(new[] { "b.jpg" }, Files(Images));

        await app.OnUi(() => removeAll.SendClicked());
        await app.UntilUi(() => !removeAll.IsVisible && Cards(page).Length == 0);
        Assert.Equal(new[] { "a.png, b.jpg", "a.png", "b.jpg" }, asked);
        Assert.Empty(Files(Images));
        Assert.Equal(LocalizationHelper.GetText("NoImagesUploaded"), await app.OnUi(() => page.FindByName<FlexLayout>("ImagesContainer").Children.OfType<Label>().Single().Text));
    }

    [Fact]
    public async Task UploadCopiesOnlyImages_ListingTakesTheSlideshowExtensions_MissingFileIsNotFound()
    {
        EmptyImages();
        AppSettings.Set("AppLanguage", "en");
        var source = Directory.CreateTempSubdirectory().FullName;
        string[] picked = { "photo.JPG", "clip.webp", "notes.txt" };
        foreach (var name in picked) File.WriteAllText(Path.Combine(source, name), name);
        File.WriteAllText(Path.Combine(Images, "readme.md"), "");

        var (success, count, _) = await FileManager.UploadCustomImagesAsync(picked.Select(n => Path.Combine(source, n)));
        Assert.True(success);
        Assert.Equal(2, count);
        Assert.Equal("photo.JPG", File.ReadAllText(Path.Combine(Images, "photo.JPG")));
        Assert.Equal(new[] { "clip.webp", "photo.JPG" }, FileManager.GetImageFiles().Select(Path.GetFileName));

        Assert.Equal((false, 0, "No images uploaded"), await FileManager.UploadCustomImagesAsync(new[] { Path.Combine(source, "notes.txt") }));
        var (deleted, message) = await FileManager.DeleteCustomImageAsync(Path.Combine(Images, "gone.png"));
        Assert.False(deleted);
        Assert.Equal("Not found: gone.png", message);
    }
}
