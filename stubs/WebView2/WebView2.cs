// Заглушка вместо WinForms-контрола Edge WebView2 (Microsoft.Web.WebView2.WinForms из пакета
// Microsoft.Web.WebView2 1.0.3179.45). Это НЕ настоящая библиотека: обычный Control без браузера,
// см. CoreWebView2.cs рядом. Только то, что вызывает SylaNo/src.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>null, пока не вызван EnsureCoreWebView2Async.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
