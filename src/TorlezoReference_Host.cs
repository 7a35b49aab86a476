/*
 * Sets how the embedded Chromium browser behaves for requests, navigation, popups, dialogs,
 * context menus, downloads and keys. Each handler checks the Program allow rules, such as Allowed,
 * AllowedImage, PopupOnly and Shortcuts, and reports through Program.Event tagged with the integer
 * id it was built with. The popup handler keeps Program.NativePopups up to date: it adds each
 * popup in OnAfterCreated and removes it in OnBeforeClose, always under a lock on that dictionary.
 * A small Flash test page is served from in-memory strings plus a file next to the executable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using Newtonsoft.Json;

namespace GarviRia {
 /// <summary>
 /// One browser window record; Covered is volatile so a write on one thread is seen by reads on
 /// other threads without a lock.
 /// </summary>
 internal class Entry { public int Id; public Form Form; public ChromiumWebBrowser Browser; public bool Popup; public volatile bool Covered; public IntPtr Hwnd; }
 /// <summary>
 /// Waits for one DevTools method call: it completes the task with the success flag only when the
 /// result's messageId equals the id given at construction. Agent detach completes it with false so
 /// a waiter does not hang, and TrySetResult makes any later completion a no-op.
 /// </summary>
 internal class CacheObserver : CefSharp.Callback.IDevToolsMessageObserver, IDisposable {
  int id; TaskCompletionSource<bool> complete; public CacheObserver(int value, TaskCompletionSource<bool> result) { id=value; complete=result; }
  public bool OnDevToolsMessage(IBrowser browser, Stream message){return false;}
  public void OnDevToolsMethodResult(IBrowser browser,int messageId,bool success,Stream result){ if(messageId==id) complete.TrySetResult(success);}
  public void OnDevToolsEvent(IBrowser browser,string method,Stream parameters){}
  public void OnDevToolsAgentAttached(IBrowser browser){}
  public void OnDevToolsAgentDetached(IBrowser browser){complete.TrySetResult(false);}
  public void Dispose(){}
 }
 internal class ContextPolicy : IRequestContextHandler {
  public IResourceRequestHandler GetResourceRequestHandler(IBrowser b, IFrame f, IRequest r, bool navigation, bool download, string initiator, ref bool disable) { return new ResourcePolicy(); }
  /// <summary>
  /// Only Flash may load, and only when the plugin URL or its origin passes Allowed(..., false);
  /// every other plugin is blocked, and returning true applies this policy.
  /// </summary>
  public bool OnBeforePluginLoad(string mime, string url, bool main, string origin, WebPluginInfo info, ref PluginPolicy policy) { policy = (mime == "application/x-shockwave-flash" && (Program.Allowed(url, false) || Program.Allowed(origin, false))) ? PluginPolicy.Allow : PluginPolicy.Block; return true; }
  /// <summary>
  /// Turns on plugins and Flash allow mode for the whole context; the error string from each
  /// SetPreference is ignored.
  /// </summary>
  public void OnRequestContextInitialized(IRequestContext context) { string e; context.SetPreference("profile.default_content_setting_values.plugins", 1, out e); context.SetPreference("plugins.allow_outdated", true, out e); context.SetPreference("plugins.run_all_flash_in_allow_mode", true, out e); }
 }
 internal class ResourcePolicy : ResourceRequestHandler {
  /// <summary>
  /// A request continues if Allowed(url, true) accepts it; otherwise only GET image requests that
  /// AllowedImage accepts continue. A POST to the same image URL, for example, is cancelled.
  /// </summary>
  protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser w, IBrowser b, IFrame f, IRequest r, IRequestCallback callback) { return Program.Allowed(r.Url, true) ? CefReturnValue.Continue : r.ResourceType == ResourceType.Image && r.Method == "GET" && Program.AllowedImage(r.Url) ? CefReturnValue.Continue : CefReturnValue.Cancel; }
  protected override IResourceHandler GetResourceHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r) {
   // Returning null lets the request go to the network as usual; the test paths below are served
   // locally only on hosts that pass Allowed.
   if (!Program.Allowed(r.Url, false)) return null; string path = new Uri(r.Url).AbsolutePath;
   // The test movie is read from diagnostic.swf in the application base directory.
   if (path == "/__torlezo_client__/flash-test/movie.swf" && r.Method == "GET") return ResourceHandler.FromFilePath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostic.swf"), "application/x-shockwave-flash", false);
   // index.html also embeds frame.html in an iframe, while frame.html gets no child. Opened with
   // ?popup from a window, the script writes 42 and the request method into the opener so the
   // opener can confirm the popup ran. It also polls $version every 300 ms, ignoring errors until
   // the plugin answers. The method is JSON-serialized so it is a valid script string.
   if (path == "/__torlezo_client__/flash-test/index.html" || path == "/__torlezo_client__/flash-test/frame.html") { if (r.Method == "GET" || r.Method == "POST") { string child = path.EndsWith("index.html") ? "<iframe src='frame.html' width='280' height='300'></iframe>" : ""; return ResourceHandler.FromString("<!doctype html><html><head><meta charset='utf-8'><title>LDW Native Flash Test</title></head><body style='background:#242424;color:white;font-family:Segoe UI'><h2>Adobe Pepper Flash testi</h2><p id='version'>Flash bekleniyor…</p><embed id='flash-test' src='movie.swf' type='application/x-shockwave-flash' width='200' height='100'>" + child + "<p id='copy-test'>Sohbet kopyalama testi</p><script>if(location.search==='?popup'&&opener){opener.__nativePopupResult=42;opener.__nativePopupMethod=" + JsonConvert.SerializeObject(r.Method) + ";}setInterval(function(){try{var p=document.getElementById('flash-test');document.getElementById('version').textContent=p.GetVariable('$version');}catch(e){}},300);</script></body></html>", Encoding.UTF8, false, "text/html"); } }
   return null;
  }
 }
    internal class NavigationPolicy : RequestHandler {
        private int id; public NavigationPolicy(int value) { id = value; }
        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool navigation, bool download, string initiator, ref bool disable) { return new ResourcePolicy(); }
        /// <summary>
        /// about:blank and allowed URLs proceed (false); any other URL is cancelled, and only
        /// main-frame ones raise an "external" event, so blocked subframes stay silent.
        /// </summary>
        protected override bool OnBeforeBrowse(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool gesture, bool redirect) { if (r.Url == "about:blank") return false; if (Program.Allowed(r.Url, false)) return false; if(f.IsMain)Program.Event(id,"external",new{url=r.Url}); return true; }
        /// <summary>
        /// Returning false cancels the request on any certificate error.
        /// </summary>
        protected override bool OnCertificateError(IWebBrowser w, IBrowser b, CefErrorCode code, string url, ISslInfo i, IRequestCallback c) { return false; }
    }
 internal class PopupPolicy : ILifeSpanHandler {
  private int id; public PopupPolicy(int value) { id = value; }
  public bool OnBeforePopup(IWebBrowser w, IBrowser b, IFrame frame, string url, string name, WindowOpenDisposition disposition, bool gesture, IPopupFeatures features, IWindowInfo info, IBrowserSettings settings, ref bool noJs, out IWebBrowser newBrowser) {
   // The checks run in this order: disallowed URLs raise "external" and are cancelled; then
   // user-gesture tab opens are passed on as "open-tab"; then the popup cap applies.
   newBrowser=null;if(!Program.Allowed(url,false)){Program.Event(id,"external",new{url});return true;}
   if(gesture&&(disposition==WindowOpenDisposition.NewBackgroundTab||disposition==WindowOpenDisposition.NewForegroundTab)&&!Program.PopupOnly(url)){Program.Event(id,"open-tab",new{url});return true;}
   // Once 12 popups are tracked, further ones are cancelled without an event. The window is owned
   // by PopupOwner only when OwnPopups is set.
   lock(Program.NativePopups)if(Program.NativePopups.Count>=12)return true; info.SetAsPopup(Program.OwnPopups?Program.PopupOwner:IntPtr.Zero,"Legendary Dragons War — Oyun");
   // Size is clamped between a minimum and the work area, and the window is centred. Example: with
   // no size requested on a 1920×1040 area, 1000×720 is placed at X+460, Y+160. A requested width
   // of 200 becomes 400. Returning false lets CEF create the popup.
   var a=Screen.FromHandle(Program.PopupOwner).WorkingArea; info.Width=Math.Max(400,Math.Min(a.Width,features.Width>0?features.Width:1000));info.Height=Math.Max(300,Math.Min(a.Height,features.Height>0?features.Height:720));info.X=a.X+Math.Max(0,(a.Width-info.Width)/2);info.Y=a.Y+Math.Max(0,(a.Height-info.Height)/2);settings.Plugins=CefState.Enabled;settings.WebSecurity=CefState.Enabled; return false; }
  /// <summary>
  /// Popups are keyed by browser Identifier; a failure to set the icon is swallowed so creation
  /// still succeeds.
  /// </summary>
  public void OnAfterCreated(IWebBrowser w, IBrowser b) { if(b.IsPopup){lock(Program.NativePopups)Program.NativePopups[b.Identifier]=b;Program.Event(id,"native-popup-created",new{id=b.Identifier});try{Program.ApplyIcon(b.GetHost().GetWindowHandle());}catch{}} }
  public bool DoClose(IWebBrowser w, IBrowser b) { return false; }
  public void OnBeforeClose(IWebBrowser w, IBrowser b) { if(b.IsPopup){lock(Program.NativePopups)Program.NativePopups.Remove(b.Identifier);Program.Event(id,"native-popup-closed",new{id=b.Identifier});} }
 }
    /// <summary>
    /// Exactly three ClientAlert messages are suppressed and reported with the second
    /// colon-separated field as text. For example, "ClientAlert:AuthSuccess:xyz" gives
    /// "AuthSuccess". Before-unload prompts are accepted automatically so pages close without
    /// asking.
    /// </summary>
    internal class DialogPolicy : IJsDialogHandler { private int id;public DialogPolicy(int value){id=value;} public bool OnJSDialog(IWebBrowser w,IBrowser b,string origin,CefJsDialogType type,string message,string prompt,IJsDialogCallback callback,ref bool suppress){if(message=="ClientAlert:FightFinished"||message=="ClientAlert:FightStarted"||message.StartsWith("ClientAlert:AuthSuccess:",StringComparison.Ordinal)){suppress=true;Program.Event(id,"client-alert",new{text=message.Split(':')[1]});return false;}return false;} public bool OnBeforeUnloadDialog(IWebBrowser w,IBrowser b,string message,bool reload,IJsDialogCallback callback){callback.Continue(true);return true;} public void OnResetDialogState(IWebBrowser w,IBrowser b){} public void OnDialogClosed(IWebBrowser w,IBrowser b){} }
 /// <summary>
 /// With text selected, the menu is replaced by a single Copy item; otherwise the default menu is
 /// left unchanged.
 /// </summary>
 internal class MenuPolicy : IContextMenuHandler { public void OnBeforeContextMenu(IWebBrowser w, IBrowser b, IFrame f, IContextMenuParams p, IMenuModel model) { if (!string.IsNullOrWhiteSpace(p.SelectionText)) { model.Clear();model.AddItem(CefMenuCommand.Copy,"Kopyala"); } } public bool OnContextMenuCommand(IWebBrowser w, IBrowser b, IFrame f, IContextMenuParams p, CefMenuCommand command, CefEventFlags flags) { return false; } public void OnContextMenuDismissed(IWebBrowser w, IBrowser b, IFrame f) { } public bool RunContextMenu(IWebBrowser w, IBrowser b, IFrame f, IContextMenuParams p, IMenuModel model, IRunContextMenuCallback callback) { return false; } }
 /// <summary>
 /// OnBeforeDownload never calls the callback, so nothing is saved, and every progress update
 /// cancels the download.
 /// </summary>
 internal class DenyDownloads : IDownloadHandler { public void OnBeforeDownload(IWebBrowser w, IBrowser b, DownloadItem item, IBeforeDownloadCallback callback) {} public void OnDownloadUpdated(IWebBrowser w, IBrowser b, DownloadItem item, IDownloadItemCallback callback) { callback.Cancel(); } }
 /// <summary>
 /// Builds a name such as "Ctrl+Shift+S", with modifiers always in Ctrl, Shift, Alt order. F12 is
 /// always swallowed, Char events and clipboard combos always reach the page, and listed shortcuts
 /// are consumed, raising a "key" event only on RawKeyDown and KeyUp.
 /// </summary>
 internal class KeyboardPolicy : IKeyboardHandler { private int id; public KeyboardPolicy(int value) { id=value; } public bool OnPreKeyEvent(IWebBrowser w,IBrowser b,KeyType type,int code,int native,CefEventFlags flags,bool system,ref bool shortcut) { if(type==KeyType.Char)return false;string key=code>=(int)Keys.F1&&code<=(int)Keys.F12?"F"+(code-(int)Keys.F1+1):(code==(int)Keys.OemQuestion?"/":(code==(int)Keys.Space?"Space":(code==(int)Keys.Escape?"Escape":(code==(int)Keys.Enter?"Enter":(code==(int)Keys.Tab?"Tab":((char)code).ToString())))));string c=((flags&CefEventFlags.ControlDown)!=0?"Ctrl+":"")+((flags&CefEventFlags.ShiftDown)!=0?"Shift+":"")+((flags&CefEventFlags.AltDown)!=0?"Alt+":"")+key;if(code==(int)Keys.F12)return true;if(!Program.Shortcuts.Contains(c)||c=="Ctrl+C"||c=="Ctrl+V"||c=="Ctrl+X"||c=="Ctrl+A")return false;if(type==KeyType.RawKeyDown||type==KeyType.KeyUp)Program.Event(id,"key",new{type=type==KeyType.KeyUp?"keyUp":"keyDown",code,ctrl=(flags&CefEventFlags.ControlDown)!=0,shift=(flags&CefEventFlags.ShiftDown)!=0,alt=(flags&CefEventFlags.AltDown)!=0});return true; } public bool OnKeyEvent(IWebBrowser w,IBrowser b,KeyType type,int code,int native,CefEventFlags flags,bool system) { return false; } }
}
