/*
 * Builds the logbook tab and holds the borderless window's chrome and tab event handlers.
 * InstallLogbook lays out the controls and wires list selection and the notes button. ApplyLogbook
 * reads a logbook object through the Data helpers and clears everything when the user is signed
 * out, has progress-only access, or the account changes. It then rebuilds the flight list, keeping
 * the earlier selection by id where it can. ShowCareerFlight renders the selected row and records
 * its id in careerFlightId, which decides whether notes can be saved.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace AtlasCompanion {
  sealed partial class Window : Form {
    void InstallLogbook() {
      FlowLayoutPanel logbookActions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42};
      logbookActions.Controls.Add(Button("Refresh",(_,__)=> RefreshCareerAsync()));
      logbookActions.Controls.Add(Button("Pilot account",(_,__)=> { if(signIn!=null) signIn(); }));
      TabControl logbookTabs=new TabControl{Dock=DockStyle.Fill};
      TabPage flightsPage=new TabPage("Flights & debriefs");
      TabPage medalsPage=new TabPage("Achievements");
      logbookTabs.TabPages.Add(flightsPage);
      logbookTabs.TabPages.Add(medalsPage);
      // Three rows: a fixed 120-pixel flight list, a detail box that takes the remaining height,
      // and a fixed 85-pixel notes strip.
      TableLayoutPanel flightsLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
      flightsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,120));
      flightsLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      flightsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,85));
      flightsLayout.Controls.Add(flightsList,0,0);
      flightsLayout.Controls.Add(flightDetail,0,1);
      Panel notePanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0,5,0,0)};
      notePanel.Controls.Add(flightNotes);
      notePanel.Controls.Add(saveNotes);
      flightsLayout.Controls.Add(notePanel,0,2);
      flightsPage.Controls.Add(flightsLayout);
      medalsPage.Controls.Add(medalDetail);
      // The Fill control is added first, so the controls added after it take their docked edges
      // before it fills what is left.
      logbookPage.Controls.Add(logbookTabs); logbookPage.Controls.Add(careerStatus); logbookPage.Controls.Add(logbookActions);
      tabs.TabPages.Add(logbookPage);
      // Stays disabled until ShowCareerFlight shows a row with an id.
      saveNotes.Enabled=false;
      flightsList.SelectedIndexChanged += (_,__)=> ShowCareerFlight();
      saveNotes.Click += (_,__)=> SaveNotesAsync();
    }
    /// <summary>
    /// Leaves careerOwner untouched; the caller decides whether the owner changes.
    /// </summary>
    void ClearCareer() {
      careerFlights=new object[0];
      flightsList.Items.Clear();
      flightDetail.Clear();
      medalDetail.Clear();
      flightNotes.Clear();
      careerFlightId="";
      saveNotes.Enabled=false;
    }
    internal void ApplyLogbook(object book) {
      // Forgetting the owner means that any later signed-in account counts as a change.
      if(!Data.Yes(Data.Get(book,"signed_in"))) {
        ClearCareer();
        careerOwner="";
        careerStatus.Text="Sign in to see your pilot progress.";
        return;
      }
      // Returns before the XP status line is written, so only this message appears.
      if(Data.Yes(Data.Get(book,"progress_only"))) {
        ClearCareer();
        careerStatus.Text="Captain's log and achievements require a Pilot records membership or higher. Your XP still syncs.";
        return;
      }
      string account=Data.Str(book,"account");
      // On an account switch the clear empties careerFlightId, so no selection from the previous
      // account carries over.
      if(account!=careerOwner) { ClearCareer(); careerOwner=account; }
      // Copied before the rebuild, because setting SelectedIndex below runs ShowCareerFlight,
      // which overwrites careerFlightId.
      string selectedId=careerFlightId;
      careerFlights=Data.Rows(Data.Get(book,"flights"));
      flightsList.BeginUpdate(); flightsList.Items.Clear();
      int selectedIndex=-1;
      // If the earlier flight's id is now the fourth row, selectedIndex becomes 3.
      for(int i=0;i<careerFlights.Length;i++) { object log=careerFlights[i]; flightsList.Items.Add(Data.Str(log,"callsign")+" · "+Data.Str(log,"aircraft")+" · "+Data.Str(log,"origin")+" → "+Data.Str(log,"destination")); if(Data.Str(log,"id")==selectedId) selectedIndex=i; }
      flightsList.EndUpdate();
      // If the earlier flight is gone, the first row is selected, or nothing when the list is
      // empty.
      flightsList.SelectedIndex=selectedIndex>=0?selectedIndex:(careerFlights.Length>0?0:-1);
      // With no rows ShowCareerFlight returns early, so the detail, id and notes are reset here.
      if(careerFlights.Length==0) { flightDetail.Text="Your recorded flights will appear here."; careerFlightId=""; flightNotes.Clear(); saveNotes.Enabled=false; }
      object captain=Data.Get(book,"captain_stats");
      // The 1/60 factor scales seconds to minutes, so 5400 airborne seconds give 90.
      careerStatus.Text="Level "+Data.Str(Data.Get(book,"progression"),"level")+" · "+Data.Str(Data.Get(book,"progression"),"xp")+" XP · "+Data.Measure(Data.Get(captain,"airborne_seconds"),1/60.0," airborne minutes");
      StringBuilder builder=new StringBuilder();
      foreach(object medal in Data.Rows(Data.Get(book,"achievements"))) builder.AppendLine(Data.Str(medal,"title")+" · "+(Data.Yes(Data.Get(medal,"unlocked"))?"Earned":"Locked")+" · "+Data.Str(medal,"progress")+" / "+Data.Str(medal,"target"));
      medalDetail.Text=builder.ToString();
    }
    /// <summary>
    /// Runs on every selection change, including the programmatic one in ApplyLogbook.
    /// </summary>
    void ShowCareerFlight() {
      int i=flightsList.SelectedIndex;
      // Skips a cleared selection and any index beyond the current flight array.
      if(i<0 || i>=careerFlights.Length) return;
      object log=careerFlights[i];
      careerFlightId=Data.Str(log,"id");
      StringBuilder builder=new StringBuilder();
      builder.AppendLine(Data.Str(log,"callsign")+" · "+Data.Str(log,"aircraft"));
      builder.AppendLine(Data.Str(log,"origin")+" → "+Data.Str(log,"destination"));
      builder.AppendLine(Data.Str(log,"mode")=="solo"?"Fly Solo":"Multiplayer");
      builder.AppendLine(Data.Yes(Data.Get(log,"ended"))?"Flight ended":"Flight in progress");
      builder.AppendLine(Data.Measure(Data.Get(log,"elapsed_seconds"),1/60.0," observed minutes"));
      builder.AppendLine("\nOPERATIONS");
      foreach(object op in Data.Rows(Data.Get(Data.Get(log,"captain"),"operations"))) builder.AppendLine(Data.Str(op,"kind")+" · "+(Data.Yes(Data.Get(op,"eligible"))?"Qualified":"Not qualified")+" · "+Data.Str(op,"eligibility_reason"));
      builder.AppendLine("\nFLIGHT EVENTS");
      foreach(object eventRow in Data.Rows(Data.Get(log,"events"))) builder.AppendLine(Data.Str(eventRow,"seconds")+"s · "+Data.Str(eventRow,"kind")+": "+Data.Str(eventRow,"text"));
      flightDetail.Text=builder.ToString();
      // Loads the stored notes, replacing any unsaved edits from the previous row.
      flightNotes.Text=Data.Str(log,"notes");
      saveNotes.Enabled=careerFlightId.Length>0;
    }
    /// <summary>
    /// Does nothing after disposal, so a late call cannot touch disposed controls.
    /// </summary>
    void RequestRefresh() {
      if(!IsDisposed) { map.Invalidate(); planningCanvas.Invalidate(); }
    }
    void OpenAccount(object sender, EventArgs e) {
      if(signIn!=null) signIn();
    }
    void MinimizeWindow(object sender, EventArgs e) {
      WindowState=FormWindowState.Minimized;
    }
    void MaximizeWindow(object sender, EventArgs e) {
      ToggleMaximize();
    }
    void CloseWindow(object sender, EventArgs e) {
      Close();
    }
    void WindowMouseDown(object sender, MouseEventArgs e) {
      if(e.Button!=MouseButtons.Left) return;
      // A double-click toggles maximize instead of starting a drag.
      if(e.Clicks==2) { ToggleMaximize(); return; }
      // Limits maximize to the working area of the current screen so the borderless form does not
      // cover the taskbar.
      MaximizedBounds=Screen.FromControl(this).WorkingArea;
      // Releasing capture and then sending the non-client left-button-down message with the
      // caption hit-test lets Windows drag the form as if its title bar were held.
      ReleaseCapture();
      SendMessage(Handle,161,new IntPtr(2),IntPtr.Zero);
    }
    void DrawTab(object sender, DrawItemEventArgs e) {
      // Owner-drawn tabs: only the selected tab gets the brand yellow, the others use the form
      // background.
      bool selectedTab=e.Index==tabs.SelectedIndex;
      using(SolidBrush fill=new SolidBrush(selectedTab?Brand.Yellow:BackColor)) e.Graphics.FillRectangle(fill,e.Bounds);
      TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,Font,e.Bounds,ForeColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    }
    async void ShowCharts(object sender, EventArgs e) {
      await LoadCharts();
    }
    async void ChartChosen(object sender, EventArgs e) {
      await LoadChart();
    }
    async void TabChanged(object sender, EventArgs e) {
      // Charts load only the first time the page opens (while the list is empty); the plan catalog
      // reloads on every visit.
      if(tabs.SelectedTab==chartPage && charts.Items.Count==0 && allowed) await LoadCharts();
      if(tabs.SelectedTab==planPage && allowed) await LoadPlanCatalog();
    }
    async void TelemetryTick(object sender, EventArgs e) {
      // If live telemetry has not arrived for over 4 seconds, the view and taxi diagram are
      // cleared before polling again.
      if(view.Live && (DateTime.UtcNow-lastFrame).TotalSeconds>4) { Apply(null);taxi.Diagram=null;status.Text="Telemetry expired. Waiting for a fresh pilot session."; }
      await Poll();
    }
    void WindowClosed(object sender, FormClosedEventArgs e) {
      DisposeResources();
    }
    void OpenMapAttribution(object sender, EventArgs e) {
      // Opens the attribution page through the shell; if that throws, the address is shown in a
      // message box instead.
      using(Process browser=new Process{StartInfo=new ProcessStartInfo("https://www.openstreetmap.org/copyright"){UseShellExecute=true}}) {
        try { browser.Start(); }
        catch(Win32Exception) { MessageBox.Show(this,"https://www.openstreetmap.org/copyright","OpenStreetMap attribution"); }
      }
    }
  }
}
