/*
 * Polls the companion service for aircraft state, turning planning access on or off and resetting
 * the display when a call fails, and loads airport surface diagrams and DCS chart images. Poll
 * runs one at a time behind a flag, and it and the chart loaders save the generation counter
 * before each await, so results that arrive after a failure reset are dropped. The first good poll
 * after a failure also loads the plan catalog, suggests a route and refreshes the offline
 * background. Nested context classes hold the controls and delegates shared by the account and
 * formation dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace AtlasCompanion {
 internal sealed partial class Window : Form {
  async Task Poll(){
   // The polling flag stops a second call from starting while an earlier one is still awaiting the
   // network.
   if(polling||IsDisposed)return;
   polling=true;
   try{
    try{
     Dictionary<string,object> state=await client.Json("/api/companion/state",null);
     if(IsDisposed)return;
     // allowed is false before any poll and after every failure, so the first-success work runs
     // again on each reconnect.
     bool first=!allowed;
     allowed=true;
     UpdatePlanAccess();
     Apply(state);
     if(first){
      await LoadPlanCatalog();
      if(IsDisposed)return;
      SuggestRouteAsync();
      await RefreshOfflineBackgroundAsync();
      if(IsDisposed)return;
     }
     if(!view.Live)status.Text="Waiting for your cockpit connection";
     else if(Data.Yes(Data.Get(state,"solo_display_only")))status.Text="Cockpit connected · flight data feed unavailable · map and planning available";
     else if(Data.Get(state,"host_connected") is bool&&!Data.Yes(Data.Get(state,"host_connected")))status.Text="Local cockpit · no ATLAS host · planning only";
     else status.Text="Connected to your aircraft · Companion display only";
     if(view.Live&&Data.Str(view.Details,"filing_status")!=""){
      string filing=Data.Str(view.Details,"filing_status")+" · "+Data.Str(view.Details,"filing_message");
      // The outcome text is set only when the filing notice changes and no plan save is running,
      // so repeated polls do not overwrite other text there.
      if(!planSaving&&filing!=lastFilingNotice){lastFilingNotice=filing;planOutcome.Text=filing;}
     }
     // airport is set before the fetch, so a failed fetch, which is not cached, is not retried
     // until the reported airport changes.
     if(view.Airport!=""&&airport!=view.Airport){
      string code=view.Airport;
      int current=generation;
      airport=code;
      taxi.Diagram=null;
      object diagram;
      if(!diagrams.TryGetValue(code,out diagram)){
       try{diagram=await client.Json("/api/companion/surface/"+Uri.EscapeDataString(code),null);}
       catch(AccessException){throw;}
       catch{diagram=null;}
       if(IsDisposed)return;
       if(diagram!=null)diagrams[code]=diagram;
      }
      // During the await, a failure reset or a newer airport may have replaced this request. The
      // diagram is shown only if neither happened.
      if(current==generation&&airport==code){taxi.Diagram=diagram;taxi.Fit();}
     }
    }catch(Exception ex){
     if(IsDisposed)return;
     allowed=false;
     export.Enabled=false;
     Apply(null);
     // Raising generation makes pending diagram and chart loads discard their results.
     generation++;
     airport="";
     diagrams.Clear();
     taxi.Diagram=null;
     if(chart.Image!=null){chart.Image.Dispose();chart.Image=null;}
     charts.Items.Clear();
     chartIds.Clear();
     status.Text=ex is AccessException?ex.Message:"Companion connection unavailable. Radio continues to work.";
     SuspendPlanning(status.Text);
    }
   }finally{
    polling=false;
    // Runs whether the poll succeeded or failed, and only while the logbook tab is open.
    if(!IsDisposed&&tabs.SelectedTab==logbookPage)RefreshCareerAsync();
   }
  }
  async Task LoadCharts(){
   if(!allowed)return;
   int current=generation;
   try{
    Dictionary<string,object> data=await client.Json("/api/dcs-maps",null);
    if(IsDisposed||current!=generation||!allowed)return;
    charts.Items.Clear();
    chartIds.Clear();
    // chartIds is filled in step with charts.Items, so a list index maps straight to a chart id.
    foreach(KeyValuePair<string,object> terrain in Data.Map(Data.Get(data,"charts")))
     foreach(object item in Data.Rows(terrain.Value)){
      chartIds.Add(Data.Str(item,"id"));
      charts.Items.Add(Data.Str(item,"terrain")+" · "+Data.Str(item,"name"));
     }
    if(charts.Items.Count==0)status.Text="No charts found in your installed DCS maps.";
   }catch{
    if(!IsDisposed)status.Text="Charts unavailable. Check your Premium sign-in and DCS installation.";
   }
  }
  async Task ShowChart(){
   int index=charts.SelectedIndex;
   if(index<0||index>=chartIds.Count||!allowed)return;
   string id=chartIds[index];
   int current=generation;
   try{
    byte[] bytes=await client.Request("/api/dcs-chart/"+Uri.EscapeDataString(id),null,24*1024*1024);
    // The result is dropped if the user picked another chart while it was downloading.
    if(IsDisposed||current!=generation||!allowed||charts.SelectedIndex!=index)return;
    using(MemoryStream stream=new MemoryStream(bytes))
    using(Image image=Image.FromStream(stream)){
     // Caps each side and the total area. For example, 10000×6000 gives 60,000,000 pixels, which
     // is over the cap even though both sides pass. The throw goes to the message in the catch.
     if(image.Width>20000||image.Height>20000||(long)image.Width*image.Height>50000000L)throw new IOException();
     Image old=chart.Image;
     // The image is copied into a new Bitmap so the stream and the decoded image can be disposed.
     // The old image is freed only after it has been replaced.
     chart.Image=new Bitmap(image);
     if(old!=null)old.Dispose();
    }
   }catch{
    if(!IsDisposed)status.Text="This chart could not be opened.";
   }
  }
  async Task LoadChart(bool refresh){
   // The list is fetched only on an explicit refresh or when it is still empty.
   if(refresh||charts.Items.Count==0)await LoadCharts();
   await ShowChart();
  }
  async void FileClicked(object sender,EventArgs e){await FilePlan();}
  async void ExportClicked(object sender,EventArgs e){await ExportDtc();}
  sealed class AccountContext {
   public Client client;public Action signIn;public bool createMode;public Func<object> currentPlan;public Func<Form,object,bool> openPlan;public void SignInClicked(object sender, EventArgs e){if(signIn!=null)signIn();}
  }
  sealed class TimerContext {
   public Timer refreshTimer;
  }
  sealed class DialogContext {
   public Form dialog;
  }
  sealed partial class FormationContext {
   /// <summary>
   /// UpdateSlots offers each slot from 2 up to seats that has no entry under its number. For
   /// example, with 4 seats and slot "2" taken, it offers 3 and 4. A previous choice that is still
   /// free stays selected.
   /// </summary>
   public TimerContext timer;public DialogContext dialogContext;public AccountContext account;public TextBox name;public ComboBox size;public CheckBox attach;public Button create;public Button accountButton;public ListView list;public ComboBox slots;public Button join;public Button open;public Button share;public Button leave;public Button refresh;public Label notice;public object mine;public bool busy;public bool online;public bool seeded;public bool leader;public Func<object> selected;public Action enabled;public Action updateSlots;public Func<object,bool,Task<object>> call;public object SelectedFormation(){return list.SelectedItems.Count==1?list.SelectedItems[0].Tag:null;}public void UpdateEnabled(){create.Enabled=!busy&&online&&mine==null&&name.Text.Trim().Length>0;join.Enabled=!busy&&online&&mine==null&&selected()!=null&&slots.SelectedItem!=null;open.Enabled=!busy&&online&&Data.Str(mine,"route")!="";share.Enabled=!busy&&online&&leader&&Data.Str(mine,"phase")=="Briefing";leave.Enabled=!busy&&online&&mine!=null;refresh.Enabled=!busy;}public void UpdateSlots(){object previous=slots.SelectedItem;slots.Items.Clear();if(Data.Yes(Data.Get(selected(),"can_join")))for(int slot=2;slot<=Data.Number(Data.Get(selected(),"seats")).GetValueOrDefault()&&Data.Number(Data.Get(selected(),"seats")).HasValue;slot++)if(Data.Get(Data.Get(selected(),"slots"),slot.ToString())==null)slots.Items.Add(slot);if(previous!=null&&slots.Items.Contains(previous))slots.SelectedItem=previous;else if(slots.Items.Count>0)slots.SelectedIndex=0;enabled();}
   /// <summary>
   /// These properties read through the shared contexts, so every holder of the same context sees
   /// the same values.
   /// </summary>
   Form dialog{get{return dialogContext.dialog;}}Client client{get{return account.client;}}Action signIn{get{return account.signIn;}}bool createMode{get{return account.createMode;}}Func<object> currentPlan{get{return account.currentPlan;}}Func<Form,object,bool> openPlan{get{return account.openPlan;}}Timer refreshTimer{get{return timer.refreshTimer;}}
   public void NameChanged(object sender,EventArgs e){enabled();}
   public void SelectionChanged(object sender,EventArgs e){updateSlots();}
   public void SlotChanged(object sender,EventArgs e){enabled();}
   internal sealed class PreviewContext {
    public FormationContext formations;public TimerContext timer;public DialogContext dialogContext;public AccountContext account;public Form preview;public void CloseClicked(object sender,EventArgs e){preview.Close();}
   }
  }
 }
}
