// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms, .Core): the browser runtime does not exist
// here. Only the members the main window calls. Navigate raises WebResourceRequested for a request that matches a
// filter, loads the page over HTTP with the headers the handler set, and shows the page's text or the HTTP status.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) { Values[name] = value; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; Headers = new CoreWebView2HttpRequestHeaders(); }
        public string Uri { get; private set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; private set; }
    }

    public sealed class CoreWebView2
    {
        readonly List<Regex> filters = new List<Regex>();
        readonly Action<CoreWebView2WebResourceRequest> load;
        internal CoreWebView2(Action<CoreWebView2WebResourceRequest> load) { this.load = load; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        /// <summary>
        /// "*" in the filter stands for any text.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            filters.Add(new Regex("^" + string.Join(".*", uri.Split('*').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase));
        }
        public void Navigate(string uri)
        {
            var request = new CoreWebView2WebResourceRequest(uri);
            var handler = WebResourceRequested;
            // Only the navigated URI is offered to the handler, once and synchronously before
            // loading, whereas the real control also raises this event for each resource the page
            // requests.
            if (handler != null && filters.Any(filter => filter.IsMatch(uri))) handler(this, new CoreWebView2WebResourceRequestedEventArgs(request));
            load(request);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        public WebView2() { Controls.Add(page); }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async()
        {
            // The returned task is already complete and no browser starts here, whereas the real
            // call starts the WebView2 runtime asynchronously and can fail when the runtime is
            // missing.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(Load);
            return Task.FromResult(0);
        }
        async void Load(CoreWebView2WebResourceRequest request)
        {
            string text;
            try
            {
                using (var http = new HttpClient())
                using (var message = new HttpRequestMessage(HttpMethod.Get, request.Uri))
                {
                    foreach (var header in request.Headers.Values) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using (var response = await http.SendAsync(message))
                    {
                        text = response.IsSuccessStatusCode
                            ? WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(await response.Content.ReadAsStringAsync(), "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", "\n"))
                            : "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception error) { text = error.Message; }
            if (IsDisposed) return;
            page.Text = string.Join(Environment.NewLine, text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }
    }
}
