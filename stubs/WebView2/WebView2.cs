// Stand-in for the WebView2 control and its renderer (the WebView2 Runtime), which exist on Windows
// only. It renders nothing: it shows the text of each page, markup and styles left out, and fetches
// pages over plain HTTP. Only the members that MainForm calls are here.
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>The stand-in needs no runtime, so the environment is always there.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new();
        private readonly Control _view;

        internal CoreWebView2(Control view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void NavigateToString(string html) => Complete(html);

        /// <summary>A failed status or no answer completes without success, on an error page.</summary>
        public async void Navigate(string uri)
        {
            string html = null;
            try
            {
                using var r = await Http.GetAsync(uri);
                if (r.IsSuccessStatusCode) html = await r.Content.ReadAsStringAsync();
            }
            catch { }
            Complete(html);
        }

        // Completion is raised later on the UI thread, as the real control does.
        private void Complete(string html) => _view.BeginInvoke(new Action(() =>
        {
            _view.Text = html != null ? PlainText(html) : "This page can't be reached.";
            NavigationCompleted?.Invoke(this, new(html != null));
        }));

        private static string PlainText(string html)
        {
            var s = Regex.Replace(html, @"<(style|script|head)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/div|/p|/li|/h\d|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            return Regex.Replace(s, @"\s*\n\s*", "\n").Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TaskCompletionSource<bool> _created = new();

        public WebView2() => ForeColor = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>As with the real control, the view is ready only once its window exists.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            await _created.Task;
            CoreWebView2 ??= new(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _created.TrySetResult(true);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
