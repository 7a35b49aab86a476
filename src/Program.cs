/*
 * A background thread reads JSON command lines from standard input and posts each one to the UI
 * thread. There, Run dispatches on "cmd" and answers with JSON event lines on standard output. The
 * config command fills the static lists that Allowed, AllowedImage and PopupOnly read, so it has
 * to come before any open. Open builds a browser window and clear-cache drives a DevTools call.
 * When input ends, the message loop exits and CEF shuts down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarviRia {
 internal static class Program {
  /// <summary>
  /// Open windows keyed by command id. An entry is removed when its form closes, and a second open
  /// with the same id replaces it.
  /// </summary>
  internal static readonly ConcurrentDictionary<int, Entry> Entries=new ConcurrentDictionary<int, Entry>();
  internal static readonly Dictionary<int, IBrowser> NativePopups=new Dictionary<int, IBrowser>();
  internal static HashSet<string> Shortcuts=new HashSet<string>();
  internal static bool OwnPopups;
  internal static IntPtr PopupOwner;
  /// <summary>
  /// All three lists start empty, so Matches and PopupOnly reject every URL until a config arrives.
  /// </summary>
  static string[] hosts=new string[0], images=hosts, popupOnly=hosts;
  /// <summary>
  /// Created on the first open and then shared by every later browser.
  /// </summary>
  static IRequestContext context;
  static int messageId;
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
  [STAThread] static void Main() {
   var settings=new CefSettings();settings.CefCommandLineArgs["enable-system-flash"]="1";Cef.Initialize(settings);
   var ui=new WindowsFormsSynchronizationContext();
   new Thread(()=>{string line;while((line=Console.ReadLine())!=null)ui.Post(l=>Run((string)l), line);ui.Post(l=>Application.Exit(), null);}){IsBackground=true}.Start();
   Application.Run();Cef.Shutdown();
  }
  /// <summary>
  /// Successful commands return inside the switch. A parse failure, a missing or wrong-typed field,
  /// an unknown cmd or an unknown clear-cache id falls through to an error event that echoes the
  /// line, with id 0 if none was read.
  /// </summary>
  internal static async void Run(string line) {
   int id=0;
   try {
    var c=JObject.Parse(line);id=(int?)c["id"]??0;Entry e;
    switch((string)c["cmd"]) {
     // Missing keys become empty lists or false, so each config replaces every setting instead of
     // merging with the last one.
     case "config": hosts=List(c, "hosts");images=List(c, "images");popupOnly=List(c, "popupOnly");Shortcuts=new HashSet<string>(List(c, "shortcuts"));OwnPopups=(bool?)c["ownPopups"]??false;return;
     case "open":
      var f=new Form{Text="Legendary Dragons War", Size=new Size(1000, 720)};
      var b=new ChromiumWebBrowser((string)c["url"], context=context??new RequestContext(new ContextPolicy())){Dock=DockStyle.Fill, RequestHandler=new NavigationPolicy(id), LifeSpanHandler=new PopupPolicy(id), JsDialogHandler=new DialogPolicy(id), MenuHandler=new MenuPolicy(), DownloadHandler=new DenyDownloads(), KeyboardHandler=new KeyboardPolicy(id)};
      f.Controls.Add(b);e=Entries[id]=new Entry{Id=id, Form=f, Browser=b, Popup=(bool?)c["popup"]??false, Hwnd=f.Handle};
      if(!e.Popup)PopupOwner=e.Hwnd;f.FormClosed+=(s, a)=>Entries.TryRemove(id, out _);f.Show();return;
     case "clear-cache":
      if(!Entries.TryGetValue(id, out e))break;
      var host=e.Browser.GetBrowser().GetHost();int m=++messageId;var done=new TaskCompletionSource<bool>();
      // The observer is registered before the method runs so its result cannot be missed, and it
      // stays registered until the awaited result arrives.
      using(host.AddDevToolsMessageObserver(new CacheObserver(m, done))){await Cef.UIThreadTaskFactory.StartNew(()=>host.ExecuteDevToolsMethod(m, "Network.clearBrowserCache"));Event(id, "cache-cleared", new{ok=await done.Task});}
      return;
    }
   }catch{}
   Event(id, "error", new{line});
  }
  static string[] List(JObject c, string key)=>c[key]?.ToObject<string[]>()??new string[0];
  internal static void Event(int id, string name, object data){Console.WriteLine(JsonConvert.SerializeObject(new{id, @event=name, data}));}
  internal static bool Allowed(string url, bool resource)=>Matches(url, hosts, resource);
  internal static bool AllowedImage(string url)=>Matches(url, images, true);
  internal static bool PopupOnly(string url)=>popupOnly.Any(p=>url.StartsWith(p, StringComparison.OrdinalIgnoreCase));
  /// <summary>
  /// Only absolute http or https URLs pass. For example, with hosts ["game.test"], cdn.game.test
  /// matches when subdomain is true, but only game.test itself matches when it is false.
  /// </summary>
  static bool Matches(string url, string[] list, bool subdomain)=>Uri.TryCreate(url, UriKind.Absolute, out Uri u)&&(u.Scheme=="http"||u.Scheme=="https")&&list.Any(h=>u.Host==h||subdomain&&u.Host.EndsWith("." + h));
  internal static void ApplyIcon(IntPtr hwnd){var icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath).Handle;SendMessage(hwnd, 0x80,(IntPtr)1, icon);SendMessage(hwnd, 0x80, IntPtr.Zero, icon);}
 }
}
