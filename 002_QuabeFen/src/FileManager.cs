/*
 * Keeps the customer-screen slideshow folder beside the running executable: lists its images,
 * copies new ones in, and deletes one or all of them. Each changing operation runs on a
 * thread-pool task and catches every exception, returning a success flag and a message instead of
 * throwing. Listing and delete-all share GetImageFiles, so both see the same extension filter.
 */
using System.Diagnostics;

namespace QuabeFen
{
    /// <summary>
    /// The customer screen's slideshow images: the folder CustomerScreenPage reads them from, with the
    /// same extensions.
    /// </summary>
    public static class FileManager
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

        /// <summary>
        /// Recomputed on every access from the main module's directory, falling back to the app
        /// base directory when that is null; e.g. C:\App\QuabeFen.exe gives
        /// C:\App\CustomerScreen\Images.
        /// </summary>
        private static string ImagesFolder => Path.Combine(
            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? AppDomain.CurrentDomain.BaseDirectory,
            "CustomerScreen", "Images");

        /// <summary>
        /// The extension is lowercased before the lookup, so "Photo.JPG" matches; a file with no
        /// extension yields "" and is excluded.
        /// </summary>
        private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path).ToLower());

        private static string Language => AppSettings.Get("AppLanguage", "pt");

        public static IEnumerable<string> GetImageFiles()
        {
            if (!Directory.Exists(ImagesFolder))
                return Enumerable.Empty<string>();
            // Sorted by full path, which inside one folder amounts to sorting by file name.
            return Directory.GetFiles(ImagesFolder).Where(IsImage).OrderBy(f => f).ToList();
        }

        public static Task<(bool success, string? message)> DeleteCustomImageAsync(string path)
        {
            return Task.Run<(bool, string?)>(() =>
            {
                try
                {
                    // A missing file is reported as a failure with the localized NotFound text
                    // rather than an exception.
                    if (!File.Exists(path))
                        return (false, $"{LocalizationHelper.GetText("NotFound", Language)}: {Path.GetFileName(path)}");
                    File.Delete(path);
                    Logger.Info($"FileManager - Image deleted: {path}");
                    return (true, $"Image deleted: {Path.GetFileName(path)}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"FileManager - Failed to delete image {path}", ex);
                    return (false, ex.Message);
                }
            });
        }

        /// <summary>
        /// Copies the given files into the images folder, replacing files of the same name. Files that
        /// are not images are skipped.
        /// </summary>
        public static Task<(bool success, int count, string? message)> UploadCustomImagesAsync(IEnumerable<string> paths)
        {
            return Task.Run<(bool, int, string?)>(() =>
            {
                try
                {
                    Directory.CreateDirectory(ImagesFolder);
                    int count = 0;
                    // Non-image paths are skipped without counting; if a copy throws, files
                    // already copied stay in place but the result reports 0.
                    foreach (var path in paths.Where(IsImage))
                    {
                        File.Copy(path, Path.Combine(ImagesFolder, Path.GetFileName(path)), true);
                        count++;
                    }
                    Logger.Info($"FileManager - {count} image(s) uploaded to {ImagesFolder}");
                    // An empty input, or one with no images, comes back as a failure even though
                    // nothing threw.
                    if (count == 0)
                        return (false, 0, LocalizationHelper.GetText("NoImagesUploaded", Language));
                    return (true, count, $"{count} image(s) uploaded");
                }
                catch (Exception ex)
                {
                    Logger.Error("FileManager - Failed to upload images", ex);
                    return (false, 0, ex.Message);
                }
            });
        }

        public static Task<(bool success, string? message)> DeleteAllCustomImagesAsync()
        {
            return Task.Run<(bool, string?)>(() =>
            {
                try
                {
                    var files = GetImageFiles().ToList();
                    // A delete that throws stops the loop, leaving earlier files removed; an empty
                    // or missing folder returns success with 0.
                    files.ForEach(File.Delete);
                    Logger.Info($"FileManager - {files.Count} image(s) removed from {ImagesFolder}");
                    return (true, $"{files.Count} image(s) removed");
                }
                catch (Exception ex)
                {
                    Logger.Error("FileManager - Failed to remove all images", ex);
                    return (false, ex.Message);
                }
            });
        }
    }
}
