// Stand-in for CefSharp.WinForms 87 and its Chromium: a plain control that shows its document's text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.Callback;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("tests")]

namespace CefSharp {
 public interface IWebBrowser{}
 public interface IBrowser{int Identifier{get;}bool IsPopup{get;}IBrowserHost GetHost();}
 public interface IBrowserHost{IntPtr GetWindowHandle();IRegistration AddDevToolsMessageObserver(IDevToolsMessageObserver observer);int ExecuteDevToolsMethod(int messageId, string method);}
 public interface IRegistration : IDisposable{}
 public interface IFrame{bool IsMain{get;}}
 public interface IRequest{string Url{get;}string Method{get;}ResourceType ResourceType{get;}}
 public class Request : IRequest{public string Url{get;set;}public string Method{get;set;}="GET";public ResourceType ResourceType{get;set;}}
 public interface IRequestHandler{}
 public interface IResourceRequestHandler{}
 public interface IResourceHandler{}
 public class ResourceHandler : IResourceHandler {
  public Stream Stream{get;set;}
  public static ResourceHandler FromString(string text, Encoding encoding, bool includePreamble, string mimeType)=>new ResourceHandler{Stream=new MemoryStream(encoding.GetBytes(text))};
  public static ResourceHandler FromFilePath(string fileName, string mimeType, bool autoDisposeStream)=>new ResourceHandler{Stream=File.OpenRead(fileName)};
 }
 public interface IRequestContextHandler{void OnRequestContextInitialized(IRequestContext context);}
 public interface IRequestContext{bool SetPreference(string name, object value, out string error);}
 public class RequestContext : IRequestContext {
  public RequestContext(IRequestContextHandler handler){handler.OnRequestContextInitialized(this);}
  /// <summary>
  /// Stores nothing and always reports success, unlike CefSharp, which applies the preference to
  /// the context.
  /// </summary>
  public bool SetPreference(string name, object value, out string error){error=null;return true;}
 }
 /// <summary>
 /// Here Initialize starts nothing and returns true, Shutdown does nothing, and UIThreadTaskFactory
 /// is a default TaskFactory that runs work on the thread pool, whereas CefSharp runs that work on
 /// the CEF UI thread.
 /// </summary>
 public static class Cef{public static TaskFactory UIThreadTaskFactory{get;}=new TaskFactory();public static bool Initialize(WinForms.CefSettings settings)=>true;public static void Shutdown(){}}
 public interface IWindowInfo{int X{get;set;}int Y{get;set;}int Width{get;set;}int Height{get;set;}void SetAsPopup(IntPtr parentHandle, string windowName);}
 public interface IPopupFeatures{int Width{get;}int Height{get;}}
 public interface IBrowserSettings{CefState Plugins{get;set;}CefState WebSecurity{get;set;}}
 public interface IJsDialogCallback{void Continue(bool success);}
 public interface IContextMenuParams{string SelectionText{get;}}
 public interface IMenuModel{bool Clear();bool AddItem(CefMenuCommand commandId, string label);}
 public interface IDownloadItemCallback{void Cancel();}
 public interface IRequestCallback{}
 public interface ILifeSpanHandler{}
 public interface IJsDialogHandler{}
 public interface IContextMenuHandler{}
 public interface IDownloadHandler{}
 public interface IKeyboardHandler{}
 public interface ISslInfo{}
 public interface IRunContextMenuCallback{}
 public interface IBeforeDownloadCallback{}
 public class DownloadItem{}
 public class WebPluginInfo{}
 public enum PluginPolicy{Allow, Block}
 public enum CefReturnValue{Cancel, Continue}
 public enum ResourceType{MainFrame, Image}
 public enum CefState{Default, Enabled}
 public enum WindowOpenDisposition{NewForegroundTab, NewBackgroundTab}
 public enum CefJsDialogType{}
 public enum CefMenuCommand{Copy}
 public enum CefErrorCode{}
 public enum KeyType{RawKeyDown, KeyUp, Char}
 [Flags] public enum CefEventFlags{ShiftDown=2, ControlDown=4, AltDown=8}
}
namespace CefSharp.Callback {
 public interface IDevToolsMessageObserver{void OnDevToolsMethodResult(IBrowser browser, int messageId, bool success, Stream result);}
}
namespace CefSharp.Handler {
 public class ResourceRequestHandler : IResourceRequestHandler {
  protected internal virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser w, IBrowser b, IFrame f, IRequest r, IRequestCallback callback)=>CefReturnValue.Continue;
  protected internal virtual IResourceHandler GetResourceHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r)=>null;
 }
 public class RequestHandler : IRequestHandler {
  protected internal virtual bool OnBeforeBrowse(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool gesture, bool redirect)=>false;
  protected internal virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool navigation, bool download, string initiator, ref bool disable)=>null;
  protected virtual bool OnCertificateError(IWebBrowser w, IBrowser b, CefErrorCode code, string url, ISslInfo i, IRequestCallback c)=>false;
 }
}
namespace CefSharp.WinForms {
 public class CefSettings{public IDictionary<string, string> CefCommandLineArgs{get;}=new Dictionary<string, string>();}
 /// <summary>
 /// Renders no page, unlike the CefSharp control: this one is a label whose text becomes the loaded
 /// document, and the request context argument is ignored.
 /// </summary>
 public class ChromiumWebBrowser : Label, IWebBrowser, IBrowser, IBrowserHost, IFrame {
  static int count;readonly string address;readonly List<IDevToolsMessageObserver> observers=new List<IDevToolsMessageObserver>();
  public ChromiumWebBrowser(string address, IRequestContext requestContext){this.address=address;Identifier=++count;}
  public IRequestHandler RequestHandler{get;set;}
  public ILifeSpanHandler LifeSpanHandler{get;set;}
  public IJsDialogHandler JsDialogHandler{get;set;}
  public IContextMenuHandler MenuHandler{get;set;}
  public IDownloadHandler DownloadHandler{get;set;}
  public IKeyboardHandler KeyboardHandler{get;set;}
  public int Identifier{get;}
  public bool IsPopup=>false;
  public bool IsMain=>true;
  public IBrowser GetBrowser()=>this;
  public IBrowserHost GetHost()=>this;
  public IntPtr GetWindowHandle()=>Handle;
  public IRegistration AddDevToolsMessageObserver(IDevToolsMessageObserver observer){lock(observers)observers.Add(observer);return new Registration(()=>{lock(observers)observers.Remove(observer);});}
  /// <summary>
  /// Calls every observer at once on the calling thread, with success only for
  /// Network.clearBrowserCache and an empty result stream, whereas CefSharp sends the method to
  /// DevTools and reports the result asynchronously.
  /// </summary>
  public int ExecuteDevToolsMethod(int messageId, string method){IDevToolsMessageObserver[] all;lock(observers)all=observers.ToArray();foreach(var o in all)o.OnDevToolsMethodResult(this, messageId, method=="Network.clearBrowserCache", Stream.Null);return messageId;}
  protected override void OnHandleCreated(EventArgs e) {
   base.OnHandleCreated(e);var r=new Request{Url=address};bool disable=false;
   var handler=RequestHandler as Handler.RequestHandler;if(handler?.OnBeforeBrowse(this, this, this, r, false, false)==true)return;
   var h=handler?.GetResourceRequestHandler(this, this, this, r, true, false, null, ref disable) as Handler.ResourceRequestHandler;
   if(h?.OnBeforeResourceLoad(this, this, this, r, null)==CefReturnValue.Cancel){Text="Blocked: " + address;return;}
   var s=(h?.GetResourceHandler(this, this, this, r) as ResourceHandler)?.Stream;
   try{Text=s!=null ? new StreamReader(s).ReadToEnd() : new WebClient{Encoding=Encoding.UTF8}.DownloadString(address);}catch(Exception x){Text=x.Message;}
  }
 }
 class Registration : IRegistration{readonly Action remove;public Registration(Action remove){this.remove=remove;}public void Dispose(){remove();}}
}
