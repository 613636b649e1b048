// Заглушка вместо ядра Edge WebView2 (Microsoft.Web.WebView2.Core из пакета Microsoft.Web.WebView2 1.0.3179.45).
// Это НЕ настоящая библиотека: браузера нет, скрипты не выполняются. Собирается в движок там, где
// настоящего рантайма нет (UseRealWebView2 != true). Только то, что вызывает SylaNo/src, с теми же
// именами и сигнатурами, что в пакете.
using System.Drawing.Imaging;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        /// <summary>
        /// Always completes at once with an environment and ignores every argument. The library can
        /// fail here, for example when the WebView2 runtime is not installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2CustomSchemeRegistration { CoreWebView2CustomSchemeRegistration() { } }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            // Only the browser arguments are kept; the language, version, sign-in and scheme
            // arguments are dropped, unlike the library, which applies them.
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        internal CoreWebView2Profile() { }
        // Кэша нет — чистить нечего.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) => Task.CompletedTask;
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { CacheStorage = 0x10, DiskCache = 0x100 }

    public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    public enum CoreWebView2ProcessFailedReason { Unexpected = 0 }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
        public int ExitCode { get; }
    }

    /// <summary>Сообщение страницы. Открытый конструктор есть только в заглушке: им тест играет роль страницы.</summary>
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        /// <summary>
        /// Always a JSON string of the raw text. The library gives the posted JSON as it was sent,
        /// which may be an object.
        /// </summary>
        public string WebMessageAsJson => JsonSerializer.Serialize(message);
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2
    {
        readonly Control owner;
        string uri;

        internal CoreWebView2(Control owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // браузера нет — эти события здесь никто не поднимает
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning restore CS0067

        /// <summary>NavigationStarting (Cancel отменяет переход), затем в UI-потоке NavigationCompleted:
        /// успех — когда локальный файл есть.</summary>
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            this.uri = uri;
            Completed();
        }

        public void Reload() => Completed();

        void Completed()
        {
            var u = new Uri(uri);
            // Only an existing local file counts as success; http and other URIs always report
            // failure here, unlike a real browser.
            var e = new CoreWebView2NavigationCompletedEventArgs(u.IsFile && File.Exists(u.LocalPath));
            Action raise = () => NavigationCompleted?.Invoke(this, e);
            if (owner.IsHandleCreated) owner.BeginInvoke(raise); else raise();
        }

        /// <summary>Скрипт не выполняется: одной строкой уходит в stderr, результат — "null".</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.Error.WriteLine(javaScript.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '));
            return Task.FromResult("null");
        }

        /// <summary>Пустой PNG размером с контрол.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // imageFormat is ignored: a blank PNG is written even when Jpeg is requested, whereas
            // the library captures the page in the chosen format.
            using (var bmp = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height)))
                bmp.Save(imageStream, ImageFormat.Png);
            return Task.CompletedTask;
        }
    }
}
