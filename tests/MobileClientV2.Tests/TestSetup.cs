using System.Reflection;
using Microsoft.Maui.Storage;

// Essentials and Localizer are process-wide: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileClientV2.Tests;

// Installs a FileSystem whose app data folder is a new temp folder, as the device does at start.
static class TestFileSystem
{
    public static string UseNewFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new Folders(folder)]);
        return folder;
    }

    private sealed class Folders(string folder) : IFileSystem
    {
        public string CacheDirectory => folder;
        public string AppDataDirectory => folder;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }
}
