using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MobileClientV2.Services
{
    /// <summary>
    /// Handles importing and storing client authentication certificates (.pfx files).
    /// The certificate file is picked from the device's file system and stored inside
    /// the app's private data directory so it persists across restarts.
    /// </summary>
    public static class CertificateStorageService
    {
        /// <summary>
        /// Opens a file picker so the user can select a .pfx certificate file.
        /// The selected file is copied into the app's AppDataDirectory.
        /// Returns the absolute path of the stored certificate, or null if the
        /// user cancelled the picker.
        /// </summary>
        public static async Task<string?> ImportPfxCertificateAsync()
        {
            // Restrict the picker to PKCS#12 file types per platform
            var options = new PickOptions
            {
                PickerTitle = Localizer.GetString("CertificateStorageService_SelectPfrCertificate"),
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new[] { "application/x-pkcs12", "application/octet-stream" } },
                    { DevicePlatform.iOS, new[] { "com.rsa.pkcs-12" } },
                    { DevicePlatform.WinUI, new[] { ".pfx" } },
                    { DevicePlatform.MacCatalyst, new[] { "com.rsa.pkcs-12" } }
                })
            };

            var result = await FilePicker.Default.PickAsync(options);

            // A cancelled picker yields null and leaves the stored certificate unchanged.
            if (result == null)
                return null; // User cancelled

            // Validate the extension manually
            var ext = Path.GetExtension(result.FileName);
            // The Android filter also admits application/octet-stream, so the picker can return
            // any binary file; this check is what actually enforces .pfx. A name with no extension
            // gives an empty string and is rejected too.
            if (!ext.Equals(".pfx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    Localizer.GetString("CertificateStorageService_PfxTint"));

            // Copy to the app data folder under a predictable name
            var targetPath = Path.Combine(FileSystem.Current.AppDataDirectory, "client_certificate.pfx");

            await using var source = File.OpenRead(result.FullPath);
            // File.Create truncates any existing file at this fixed name, so each import replaces
            // the previous certificate. Validation runs first, so a rejected pick leaves the
            // stored one intact.
            await using var target = File.Create(targetPath);
            await source.CopyToAsync(target);

            // Both streams are disposed when the method exits, before the returned task completes,
            // so the file is closed by the time the caller gets the path.
            return targetPath;
        }
    }
}
