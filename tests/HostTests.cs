/*
 * The constructor redirects standard output to a StringWriter and sends a config command. Each
 * test then opens window 1 and calls its policy handlers directly with nulls or a Fake. Saw checks
 * the captured output for an event name followed by its data. Program's state is static, so each
 * open replaces the previous entry for id 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using GarviRia;
using Xunit;

public class HostTests {
 const string FlashPage="http://game.test/__torlezo_client__/flash-test/";
 readonly StringWriter output=new StringWriter();
 public HostTests(){Console.SetOut(output);Program.Run("{'cmd':'config','hosts':['game.test'],'images':['img.test'],'popupOnly':['http://game.test/fight'],'shortcuts':['Ctrl+R','Ctrl+C']}");}
 /// <summary>
 /// The open case contains no await, so the entry already exists when Run returns.
 /// </summary>
 Entry Open(string url=FlashPage + "index.html"){Program.Run("{'cmd':'open','id':1,'url':'" + url + "'}");return Program.Entries[1];}
 /// <summary>
 /// Single quotes become double quotes to match Json.NET output. For example, Saw("error",
 /// "{'line':'nope'}") looks for "event":"error","data":{"line":"nope"}, and the id is not checked.
 /// </summary>
 void Saw(string name, string data){Assert.Contains("\"event\":\"" + name + "\",\"data\":" + data.Replace('\'', '"'), output.ToString());}
 [Fact] public void OpensFlashTestPageOfAllowedHost(){Assert.Contains("<iframe src='frame.html'", Open().Browser.Text);}
 /// <summary>
 /// Empty text means OnBeforeBrowse stopped the load, because the stub browser then returns before
 /// it sets Text.
 /// </summary>
 [Fact] public void OffSiteUrlIsExternalAndNotLoaded(){Assert.Equal("", Open("http://elsewhere.test/").Browser.Text);Saw("external", "{'url':'http://elsewhere.test/'}");}
 [Fact] public void ClearsCache() {
  Open();Program.Run("{'cmd':'clear-cache','id':1}");
  // The reply is written only after Run's awaits, so Run returns first and the loop pumps messages
  // until the reply appears, at most 9999 times.
  for(int i=0;i<9999&&!output.ToString().Contains("cache-cleared");i++)Application.DoEvents();
  Saw("cache-cleared", "{'ok':true}");
 }
 [Fact] public void BadLineIsError(){Program.Run("nope");Saw("error", "{'line':'nope'}");}
 [Fact] public void ResourcePolicy() {
  bool disable=false;var h=(ResourcePolicy)((NavigationPolicy)Open().Browser.RequestHandler).GetResourceRequestHandler(null, null, null, null, false, false, null, ref disable);
  Func<string, string, CefReturnValue> load=(url, method)=>h.OnBeforeResourceLoad(null, null, null, new Request{Url=url, Method=method, ResourceType=ResourceType.Image}, null);
  // cdn.game.test passes as a subdomain of the allowed host. Image GETs pass only for img.test,
  // and a POST there is cancelled.
  Assert.Equal(CefReturnValue.Continue, load("https://cdn.game.test/a.js", "GET"));
  Assert.Equal(CefReturnValue.Continue, load("http://img.test/a.png", "GET"));
  Assert.Equal(CefReturnValue.Cancel, load("http://img.test/a.png", "POST"));
  Assert.Equal(CefReturnValue.Cancel, load("http://other.test/a.png", "GET"));
  // A .swf file under the flash test page is served from a local file whose path ends in
  // diagnostic.swf.
  Assert.EndsWith("diagnostic.swf",((FileStream)((ResourceHandler)h.GetResourceHandler(null, null, null, new Request{Url=FlashPage + "movie.swf"})).Stream).Name);
 }
 [Fact] public void ContextPolicyAllowsFlashOfAllowedOrigin() {
  var policy=PluginPolicy.Block;var context=new ContextPolicy();
  // The plugin URL is off-site in both calls and only the origin differs. The same ref variable is
  // reused, so the second call has to set Block again.
  context.OnBeforePluginLoad("application/x-shockwave-flash", "http://other.test/a.swf", true, "http://game.test/", null, ref policy);Assert.Equal(PluginPolicy.Allow, policy);
  context.OnBeforePluginLoad("application/x-shockwave-flash", "http://other.test/a.swf", true, "http://other.test/", null, ref policy);Assert.Equal(PluginPolicy.Block, policy);
 }
 [Fact] public void PopupPolicy() {
  // The oversized features check that the popup is fitted into the working area of the screen
  // holding PopupOwner.
  var popups=(PopupPolicy)Open().Browser.LifeSpanHandler;var fake=new Fake{Width=100000, Height=100000};bool noJs=false;
  Func<string, bool> popup=url=>popups.OnBeforePopup(null, null, null, url, "", WindowOpenDisposition.NewForegroundTab, true, fake, fake, fake, ref noJs, out _);
  // A true return stops CEF from opening its own popup. Off-site URLs are reported as external and
  // same-host ones as open-tab, while URLs under a popupOnly prefix return false.
  Assert.True(popup("http://other.test/"));Saw("external", "{'url':'http://other.test/'}");
  Assert.True(popup("http://game.test/news"));Saw("open-tab", "{'url':'http://game.test/news'}");
  Assert.False(popup("http://game.test/fight?id=3"));
  Assert.True(Screen.FromHandle(Program.PopupOwner).WorkingArea.Contains(new Rectangle(fake.X, fake.Y, fake.Width, fake.Height)));
  Assert.Equal(CefState.Enabled, fake.Plugins);
  popups.OnAfterCreated(null, fake);Saw("native-popup-created", "{'id':7}");
 }
 [Fact] public void DialogPolicySuppressesClientAlert() {
  bool suppress=false;((DialogPolicy)Open().Browser.JsDialogHandler).OnJSDialog(null, null, "", default(CefJsDialogType), "ClientAlert:AuthSuccess:abc", "", null, ref suppress);
  Assert.True(suppress);Saw("client-alert", "{'text':'AuthSuccess'}");
 }
 [Fact] public void KeyboardPolicy() {
  var keys=(KeyboardPolicy)Open().Browser.KeyboardHandler;bool shortcut=false;
  // Code 82 with Control is consumed and reported as a key event. Code 116 alone and code 67 with
  // Control are both passed on.
  Assert.True(keys.OnPreKeyEvent(null, null, KeyType.RawKeyDown, 82, 0, CefEventFlags.ControlDown, false, ref shortcut));Saw("key", "{'type':'keyDown','code':82,'ctrl':true,'shift':false,'alt':false}");
  Assert.False(keys.OnPreKeyEvent(null, null, KeyType.RawKeyDown, 116, 0, 0, false, ref shortcut));
  Assert.False(keys.OnPreKeyEvent(null, null, KeyType.RawKeyDown, 67, 0, CefEventFlags.ControlDown, false, ref shortcut));
 }
 [Fact] public void MenuPolicyOffersOnlyCopyForSelection(){var fake=new Fake();((MenuPolicy)Open().Browser.MenuHandler).OnBeforeContextMenu(null, null, null, fake, fake);Assert.Equal(new[]{"Kopyala"}, fake.Items);}
 [Fact] public void DenyDownloadsCancels(){var fake=new Fake();((DenyDownloads)Open().Browser.DownloadHandler).OnDownloadUpdated(null, null, null, fake);Assert.True(fake.Cancelled);}
 /// <summary>
 /// One object implements every CEF argument interface these tests pass, recording what the
 /// handlers set or call.
 /// </summary>
 class Fake : IWindowInfo, IPopupFeatures, IBrowserSettings, IBrowser, IContextMenuParams, IMenuModel, IDownloadItemCallback {
  public int X{get;set;}public int Y{get;set;}public int Width{get;set;}public int Height{get;set;}public void SetAsPopup(IntPtr parentHandle, string windowName){}
  public CefState Plugins{get;set;}public CefState WebSecurity{get;set;}
  public int Identifier=>7;public bool IsPopup=>true;public IBrowserHost GetHost()=>null;
  public string SelectionText=>"text";public List<string> Items=new List<string>{"Geri"};public bool Clear(){Items.Clear();return true;}public bool AddItem(CefMenuCommand commandId, string label){Items.Add(label);return true;}
  public bool Cancelled;public void Cancel(){Cancelled=true;}
 }
}
