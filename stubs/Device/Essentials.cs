// Stand-in for Xamarin.Essentials, the members the app calls: the phone's secure storage and
// version record live in PHONE_DATA (kept as plain JSON here), the browser and share sheet are
// printed for the phone's user, main-thread calls go to the phone's main loop.
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly object _lock = new object();

        private static string FilePath => Path.Combine(PhoneData.Folder(), "secure_storage.json");

        public static Task<string> GetAsync(string key)
        {
            lock (_lock)
            {
                return Task.FromResult(Read().TryGetValue(key, out string value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (_lock)
            {
                var values = Read();
                values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (_lock)
            {
                var values = Read();
                bool removed = values.Remove(key);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return removed;
            }
        }

        private static Dictionary<string, string> Read() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
    }

    public static class VersionTracking
    {
        private static readonly Version _version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

        public static bool IsFirstLaunchEver { get; private set; }

        public static string CurrentVersion => $"{_version.Major}.{_version.Minor}";

        public static string CurrentBuild => _version.Build.ToString();

        /// <summary>
        /// Records this launch; the first launch ever is one with no record in the phone's storage.
        /// </summary>
        public static void Track()
        {
            string record = Path.Combine(PhoneData.Folder(), "version_tracking.txt");
            IsFirstLaunchEver = !File.Exists(record);
            File.AppendAllText(record, $"{CurrentVersion} ({CurrentBuild}){Environment.NewLine}");
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (MainLoop.IsMainThread)
            {
                action();
            }
            else
            {
                MainLoop.Post(action);
            }
        }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Screen.Show("browser", uri);
            return Task.CompletedTask;
        }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Screen.Show("share", $"{request.Title} {request.File.FullPath} ({request.File.ContentType})");
            return Task.CompletedTask;
        }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }

        public ShareFile File { get; set; }

        public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath, string contentType)
        {
            FullPath = fullPath;
            ContentType = contentType;
        }

        public string FullPath { get; }

        public string ContentType { get; }
    }

    public static class FileSystem
    {
        public static string CacheDirectory => PhoneData.Folder("cache");
    }

    public enum DeviceIdiom
    {
        Phone,
        Tablet
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// This is always Phone here. Xamarin.Essentials reports the device's actual idiom, such as
        /// Tablet on a tablet.
        /// </summary>
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public static class Platform
    {
        /// <summary>
        /// Takes the Android activity and state; the stand-in has no activity lifecycle to follow.
        /// </summary>
        public static void Init(object activity, object bundle)
        {
        }
    }
}
