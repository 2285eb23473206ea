/*
 * Fetches and applies offline map background settings from the client, builds a dropdown for
 * choosing or importing map packs, copies a VR kneeboard link to the clipboard, and loads offline
 * geography into three map views. Each method awaits its work, then checks IsDisposed before
 * touching the form, since the window may close while a request is pending. Failures appear as
 * message boxes or status text.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace AtlasCompanion {
 internal sealed partial class Window : Form {
  async Task RefreshOfflineBackgroundAsync(){
   // Only IO, access and cancellation failures are ignored here; other exceptions reach the
   // caller.
   try{
    var data=await client.Json("/api/companion/osm",null);
    if(!IsDisposed)UseOfflineBackground(data);
   }catch(IOException){
   }catch(AccessException){
   }catch(OperationCanceledException){
   }
  }

  async Task ModifyOfflineBackgroundAsync(Button button){
   // Disabling the button stops repeated clicks from stacking requests and menus; finally
   // re-enables it.
   button.Enabled=false;
   try{
    var data=await client.Json("/api/companion/osm",null);
    if(IsDisposed)return;
    UseOfflineBackground(data);
    string selected=Data.Str(data,"selected");
    ContextMenuStrip menu=new ContextMenuStrip();
    var natural=new ToolStripMenuItem("Natural Earth");
    // An empty selected id means the built-in Natural Earth background is active.
    natural.Checked=selected=="";
    natural.Click+=async(sender,eventArgs)=>await ChangeOfflineBackground("select",new{id=""});
    menu.Items.Add(natural);
    bool dcsProvider=false;
    foreach(object p in Data.Rows(Data.Get(data,"packs"))){
     string id=Data.Str(p,"id");
     // Records whether the selected pack uses DCS F10 imagery, which picks the attribution line
     // added below.
     if(selected==id)dcsProvider=Data.Str(p,"imagery")=="dcs-f10-local";
     ToolStripMenuItem item=new ToolStripMenuItem(Data.Str(p,"name"));
     item.Checked=selected==id;
     // The lambda captures the loop-local id, so each item selects its own pack.
     item.Click+=async(sender,eventArgs)=>await ChangeOfflineBackground("select",new{id=id});
     menu.Items.Add(item);
    }
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Import offline map pack…",null,async(sender,eventArgs)=>{
     using(OpenFileDialog dialog=new OpenFileDialog()){
      dialog.Title="Import offline map pack";
      dialog.Filter="ATLAS map packs (*.atlasmap)|*.atlasmap";
      dialog.CheckFileExists=true;
      if(dialog.ShowDialog(this)==DialogResult.OK)await ChangeOfflineBackground("import",new{path=dialog.FileName});
     }
    });
    // A selected non-DCS pack gets an OpenStreetMap attribution link; Natural Earth gets none.
    if(dcsProvider)menu.Items.Add("DCS F10 map · © Eagle Dynamics").Enabled=false;
    else if(selected!="")menu.Items.Add("OpenStreetMap attribution",null,OpenMapAttribution);
    // A new menu is built per click, so it is disposed once closed.
    menu.Closed+=delegate{menu.Dispose();};
    menu.Show(button,new Point(0,button.Height));
   }catch{
    if(!IsDisposed)MessageBox.Show(this,"Offline map settings are unavailable. Try again after reopening Companion.","Offline maps");
   }finally{
    if(!IsDisposed)button.Enabled=true;
   }
  }

  async Task CopyVrLinkAsync(){
   try{
    string link=await client.VrLink();
    if(IsDisposed)return;
    Clipboard.SetText(link);
    MessageBox.Show(this,"Private link copied. In OpenKneeboard, add a Web Dashboard tab and paste the URL. Keep ATLAS open while flying. Copy a new link each time you restart ATLAS.","ATLAS VR Kneeboard",MessageBoxButtons.OK,MessageBoxIcon.Information);
   }catch(AccessException){
    if(!IsDisposed)MessageBox.Show(this,"Sign in with a Companion membership or higher first.","ATLAS VR Kneeboard");
   }catch{
    if(!IsDisposed)MessageBox.Show(this,"Could not copy the VR link. Make sure ATLAS is running and try again.","ATLAS VR Kneeboard");
   }
  }

  async Task LoadOfflineGeographyAsync(string assets){
   try{
    // Reading and parsing run off the UI thread.
    object[] rows=await Task.Run(delegate{
     string file=Path.Combine(assets,"offline-geography-data.js");
     // Files over 25165824 bytes (24 MiB) are rejected before reading.
     if(new FileInfo(file).Length>25165824L)throw new IOException();
     string text=File.ReadAllText(file);
     int start=text.IndexOf("window.AtlasOfflineData=",StringComparison.Ordinal);
     if(start<0)throw new IOException();
     // Keeps the JSON after the assignment prefix, e.g. "window.AtlasOfflineData={...};" becomes
     // "{...}".
     text=text.Substring(start+"window.AtlasOfflineData=".Length).Trim().TrimEnd(';');
     return Data.Rows(Data.Get(Data.Json().DeserializeObject(text),"features"));
    });
    if(IsDisposed)return;
    // All three views share one rows array.
    map.Geography=taxi.Geography=planningCanvas.Geography=rows;
    map.Invalidate();taxi.Invalidate();
   }catch{
    if(!IsDisposed)status.Text="Offline geography unavailable. Routes and taxi diagrams remain available.";
   }
  }

  async Task ChangeOfflineBackground(string action,object value){
   try{
    var data=await client.Json("/api/companion/osm/"+action,value);
    if(!IsDisposed)UseOfflineBackground(data);
   }catch(PlanRequestException error){
    if(!IsDisposed)MessageBox.Show(this,error.Message,"Offline maps");
   }catch{
    if(!IsDisposed)MessageBox.Show(this,"Offline map settings are unavailable. Try again after reopening Companion.","Offline maps");
   }
  }
 }
}
