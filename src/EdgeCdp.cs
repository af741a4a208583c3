/*
 * Starts Edge with a remote-debugging port and its own profile folder, then polls the local
 * /json/list endpoint until page tabs are listed. It keeps only the tabs whose URL contains the
 * required host and lets the user pick one in a dialog. It then connects to that tab's DevTools
 * WebSocket and enables the Page and DOM domains. Navigation, script evaluation, clicks and
 * file-input setting all go through SendAsync, which sends a numbered JSON command and reads the
 * shared socket until the reply with that id arrives. For that reason, calls are meant to be
 * awaited one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class EdgeCdp:IDisposable{
 readonly ClientWebSocket socket=new ClientWebSocket();
 readonly JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// Last command id sent. It is incremented before each send, so the first command carries id 1.
 /// </summary>
 int commandId;
 /// <summary>
 /// Both wrappers use the same profile name under different application folders, and each uses its
 /// own debugging port.
 /// </summary>
 public static async Task<EdgeCdp> OpenSelectedDittoTab(IWin32Window owner){
  return await OpenSelectedTab(owner,"Ditto","https://dashboard.dittomusic.com/music","LorneZa","EdgeProfile","dittomusic.com",9223);
 }
 public static async Task<EdgeCdp> OpenSelectedSophyTab(IWin32Window owner){
  return await OpenSelectedTab(owner,"Sophymusic","https://portal.sophymusic.com/user-portal/releases/manage/1","LanriTraS","EdgeProfile","sophymusic.com",9224);
 }
 static async Task<EdgeCdp> OpenSelectedTab(IWin32Window owner,string product,string startUrl,string appFolder,string profileName,string requiredHost,int port){
  // LORNEZA_EDGE names another Edge (or a browser speaking its DevTools protocol) to start instead.
  string edge=Environment.GetEnvironmentVariable("LORNEZA_EDGE");
  // The variable is used only when it points to an existing file. Otherwise the 32-bit Program
  // Files path is tried first, then the 64-bit one.
  if(string.IsNullOrEmpty(edge)||!File.Exists(edge))edge=@"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
  if(!File.Exists(edge))edge=@"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
  if(!File.Exists(edge))throw new FileNotFoundException("No se encontró Microsoft Edge.");
  string profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),appFolder,profileName);
  Directory.CreateDirectory(profile);
  var startInfo=new ProcessStartInfo(edge,"--remote-debugging-port="+port+" --user-data-dir=\""+profile+"\" --new-window "+startUrl);
  startInfo.UseShellExecute=true;
  Process.Start(startInfo);
  List<EdgeTabInfo> tabs=null;
  // Polls up to 40 times, 500 ms apart, which is about 20 seconds. Connection errors while Edge is
  // still starting are ignored, and the loop stops as soon as any page tab is listed.
  for(int i=0;i<40;i++){
   try{tabs=ReadTabs(port);if(tabs.Count>0)break;}catch{}
   await Task.Delay(500);
  }
  if(tabs==null||tabs.Count==0)throw new InvalidOperationException("Edge no habilitó la conexión de automatización.");
  // Filtering happens after polling ends. If only unrelated tabs are open, the loop has already
  // stopped and the error below is thrown. The host text can match anywhere in the URL.
  tabs=tabs.FindAll(tab=>tab.Url!=null&&tab.Url.Contains(requiredHost));
  if(tabs.Count==0)throw new InvalidOperationException("No hay ninguna pestaña de "+product+" disponible en esta ventana de Edge.");
  EdgeTabInfo selectedTab;
  using(var picker=new EdgeTabPicker(tabs)){
   // Cancelling the picker raises OperationCanceledException rather than the setup errors above.
   if(picker.ShowDialog(owner)!=DialogResult.OK)throw new OperationCanceledException("No se seleccionó una pestaña de Edge.");
   selectedTab=picker.SelectedTab;
  }
  var cdp=new EdgeCdp();
  await cdp.socket.ConnectAsync(new Uri(selectedTab.WebSocketUrl),CancellationToken.None);
  // SendAsync waits for each reply, so the object is returned only after both domains are
  // acknowledged.
  await cdp.SendAsync("Page.enable",new Dictionary<string,object>());
  await cdp.SendAsync("DOM.enable",new Dictionary<string,object>());
  return cdp;
 }
 static List<EdgeTabInfo> ReadTabs(int port){
  string raw;using(var client=new WebClient())raw=client.DownloadString("http://127.0.0.1:"+port+"/json/list");
  object[] values=new JavaScriptSerializer().Deserialize<object[]>(raw);
  var tabs=new List<EdgeTabInfo>();
  foreach(object value in values){
   var entry=value as Dictionary<string,object>;
   // Skips non-page targets and entries without a debugger WebSocket URL, so every tab kept can be
   // connected to.
   if(entry==null||!entry.ContainsKey("webSocketDebuggerUrl")||Convert.ToString(entry["type"])!="page")continue;
   tabs.Add(new EdgeTabInfo{Title=Convert.ToString(entry["title"]),Url=Convert.ToString(entry["url"]),WebSocketUrl=Convert.ToString(entry["webSocketDebuggerUrl"])});
  }
  return tabs;
 }
 public async Task NavigateAsync(string url){
  await SendAsync("Page.navigate",new Dictionary<string,object>{{"url",url}});
 }
 public async Task<object> EvaluateAsync(string expression){
  // returnByValue returns the result as JSON rather than a remote handle, and awaitPromise waits
  // for a returned promise to settle. When the reply has no value, such as an undefined result,
  // null is returned.
  var response=await SendAsync("Runtime.evaluate",new Dictionary<string,object>{{"expression",expression},{"returnByValue",true},{"awaitPromise",true}});
  var result=(Dictionary<string,object>)response["result"];
  var innerResult=(Dictionary<string,object>)result["result"];
  return innerResult.ContainsKey("value")?innerResult["value"]:null;
 }
 public async Task ClickAsync(double x,double y){
  // The move, press and release all use the same viewport coordinates, with the move sent first so
  // hover handlers fire before the click.
  await SendAsync("Input.dispatchMouseEvent",new Dictionary<string,object>{{"type","mouseMoved"},{"x",x},{"y",y}});
  await SendAsync("Input.dispatchMouseEvent",new Dictionary<string,object>{{"type","mousePressed"},{"x",x},{"y",y},{"button","left"},{"clickCount",1}});
  await SendAsync("Input.dispatchMouseEvent",new Dictionary<string,object>{{"type","mouseReleased"},{"x",x},{"y",y},{"button","left"},{"clickCount",1}});
 }
 public async Task SetFileAsync(string selector,string path){
  // The document is fetched fresh on each call, and querySelector runs from its root node.
  var document=await SendAsync("DOM.getDocument",new Dictionary<string,object>());
  var root=(Dictionary<string,object>)((Dictionary<string,object>)document["result"])["root"];
  int nodeId=Convert.ToInt32(root["nodeId"]);
  var node=await SendAsync("DOM.querySelector",new Dictionary<string,object>{{"nodeId",nodeId},{"selector",selector}});
  int fileNodeId=Convert.ToInt32(((Dictionary<string,object>)node["result"])["nodeId"]);
  // querySelector reports nodeId 0 when nothing matches.
  if(fileNodeId==0)throw new InvalidOperationException("No encontré el selector de archivo en la pestaña seleccionada.");
  await SendAsync("DOM.setFileInputFiles",new Dictionary<string,object>{{"nodeId",fileNodeId},{"files",new[]{path}}});
 }
 async Task<Dictionary<string,object>> SendAsync(string method,object parameters){
  int id=Interlocked.Increment(ref commandId);
  string command=json.Serialize(new Dictionary<string,object>{{"id",id},{"method",method},{"params",parameters}});
  var buffer=Encoding.UTF8.GetBytes(command);
  await socket.SendAsync(new ArraySegment<byte>(buffer),WebSocketMessageType.Text,true,CancellationToken.None);
  // Events and replies for other ids are read and discarded until this command's reply arrives.
  // Each message is rebuilt from 64 KB chunks until EndOfMessage.
  while(true){
   var builder=new MemoryStream();
   WebSocketReceiveResult result;
   do{
    byte[] chunk=new byte[65536];
    result=await socket.ReceiveAsync(new ArraySegment<byte>(chunk),CancellationToken.None);
    builder.Write(chunk,0,result.Count);
   }while(!result.EndOfMessage);
   var response=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(builder.ToArray()));
   if(response.ContainsKey("id")&&Convert.ToInt32(response["id"])==id){
    // The protocol's error object is serialized into the exception message.
    if(response.ContainsKey("error"))throw new InvalidOperationException(json.Serialize(response["error"]));
    return response;
   }
  }
 }
 /// <summary>
 /// Only the socket is disposed; the Edge process keeps running.
 /// </summary>
 public void Dispose(){try{socket.Dispose();}catch{}}
}
