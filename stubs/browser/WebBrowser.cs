// Stand-in for a browser engine: Mono's Windows Forms WebBrowser loads the assembly mono-webkit when
// MONO_BROWSER_ENGINE=webkit, and no package here provides one. Not an engine: it fetches a page over
// HTTP (so http_proxy applies) and finds its elements in the text by tag name; no layout, no script.
// Only the members that WebBrowser and imgtgr call do anything.
using System;
using System.Collections;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private IDocument document;

        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown, KeyPress, KeyUp;
        public event NodeEventHandler MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;

        public IDocument Document { get { return document; } }
        public bool Initialized { get { return true; } }
        public INavigation Navigation { get { return this; } }
        public bool Offline { get; set; }
        public IWindow Window { get { return null; } }
        public bool CanGoBack { get { return false; } }
        public bool CanGoForward { get { return false; } }
        public int HistoryCount { get { return 0; } }

        public bool Load(IntPtr handle, int width, int height) { return true; }

        /// <summary>
        /// loads the page; an address without a scheme is taken as http, as in an address bar
        /// </summary>
        public void Go(string url)
        {
            if (!Regex.IsMatch(url, @"^\w+://"))
            {
                url = "http://" + url;
            }
            string html = new WebClient().DownloadString(url);
            document = (IDocument) new Proxy(typeof(IDocument), new Element(html)).GetTransparentProxy();
            if (LoadFinished != null)
            {
                LoadFinished(this, new LoadFinishedEventArgs(url));
            }
        }

        public void Go(string url, LoadFlags flags) { Go(url); }
        public void Activate() { }
        public void Deactivate() { }
        public void ExecuteScript(string script) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void Resize(int width, int height) { }
        public void Shutdown() { }
        public bool Back() { return false; }
        public bool Forward() { return false; }
        public void Go(int index) { }
        public void Go(int index, bool relative) { }
        public void Home() { }
        public void Reload() { }
        public void Reload(ReloadOption option) { }
        public void Stop() { }
    }

    /// <summary>
    /// an element (or the whole document) as its html text
    /// </summary>
    class Element
    {
        private string html;

        public Element(string html)
        {
            this.html = html;
        }

        public string InnerHTML
        {
            get
            {
                int start = html.IndexOf('>') + 1;
                return html.Substring(start, Math.Max(start, html.LastIndexOf("</")) - start);
            }
        }

        public string GetAttribute(string name)
        {
            Match m = Regex.Match(html.Substring(0, html.IndexOf('>') + 1), @"\s" + name + @"\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : string.Empty;
        }

        /// <summary>
        /// every element of that name, each up to its matching closing tag or, if it has none, its start tag
        /// </summary>
        public IElementCollection GetElementsByTagName(string name)
        {
            ArrayList list = new ArrayList();
            foreach (Match start in Regex.Matches(html, "<" + name + @"\b", RegexOptions.IgnoreCase))
            {
                string rest = html.Substring(start.Index);
                string outer = rest.Substring(0, rest.IndexOf('>') + 1);
                int depth = 0;
                foreach (Match tag in Regex.Matches(rest, "<(/?)" + name + @"\b[^>]*>", RegexOptions.IgnoreCase))
                {
                    depth += tag.Groups[1].Value == "" ? 1 : -1;
                    if (depth == 0)
                    {
                        outer = rest.Substring(0, tag.Index + tag.Length);
                        break;
                    }
                }
                list.Add(new Proxy(typeof(IElement), new Element(outer)).GetTransparentProxy());
            }
            return (IElementCollection) new Proxy(typeof(IElementCollection), list).GetTransparentProxy();
        }
    }

    /// <summary>
    /// answers a call on a wide DOM interface with the member of the same name and signature of its target
    /// </summary>
    class Proxy : RealProxy
    {
        private object target;

        public Proxy(Type type, object target) : base(type)
        {
            this.target = target;
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage) msg;
            var method = target.GetType().GetMethod(call.MethodName, (Type[]) call.MethodSignature);
            if (method == null)
            {
                return new ReturnMessage(new NotSupportedException(call.MethodName), call);
            }
            return new ReturnMessage(method.Invoke(target, call.Args), null, 0, call.LogicalCallContext, call);
        }
    }
}
