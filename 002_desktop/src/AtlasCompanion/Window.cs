/*
 * Builds the borderless companion window: a custom header, a status line, an instrument line and
 * an owner-drawn tab control that holds the map, taxi, text, chart, planning and logbook pages.
 * The constructor creates every control and wires its events, and the Shown event starts a 1.5
 * second timer that drives Poll and, when enabled, the multiplayer refresh. The map, taxi and
 * planning canvases share one offline background and one set of airport layouts, and all of these,
 * along with the client, are released once by DisposeResources. In embedded or shell mode the
 * header is hidden and sections are selected from outside.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasCompanion {
 sealed partial class Window : Form {
 /// <summary>
 /// These two imports work together in the drag handler below: capture is released and the
 /// mouse-down is passed to Windows, so the borderless form moves as if its caption were dragged.
 /// </summary>
 [DllImport("user32.dll")] static extern bool ReleaseCapture();
 [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);
 /// <summary>
 /// Created from the connection string and shared with the offline background; DisposeResources
 /// disposes it last among the owned helpers.
 /// </summary>
 private readonly Client client;
 private readonly Action signIn;
 private readonly string assets;
 private readonly bool multiplayerFlights;
 private Button airportButton;
 private ComboBox findAirport;
 /// <summary>
 /// Started only in this_Shown, so polling never begins before the window is on screen.
 /// </summary>
 private readonly System.Windows.Forms.Timer timer;
 private readonly Label status;
 private readonly Label instruments;
 private readonly Label taxiInstruction;
 private readonly WorkspaceTabs tabs;
 private readonly MapCanvas map;
 private readonly MapCanvas taxi;
 private readonly RichTextBox clearance;
 private readonly RichTextBox comms;
 private readonly RichTextBox briefing;
 private readonly PictureBox chart;
 private readonly ComboBox charts;
 private readonly List<string> chartIds;
 private readonly OfflineBackground offlineBackground;
 private readonly AirportLayouts airportLayouts;
 private readonly TabPage chartPage;
 private readonly TabPage planPage;
 private readonly Button export;
 private bool polling, allowed;
 private int generation;
 private DateTime lastFrame = DateTime.MinValue;
 /// <summary>
 /// lastFilingNotice is read before and after each poll; a change resets the cached planning state
 /// in the timer handler.
 /// </summary>
 private string identity = "", airport = "", lastFilingNotice = "";
 private readonly Dictionary<string,object> diagrams = new Dictionary<string,object>();
 private View view = new View();
 /// <summary>
 /// Guards DisposeResources, which can be reached from both FormClosed and Dispose.
 /// </summary>
 private bool resourcesDisposed;
 /// <summary>
 /// Stays null unless UseShellNavigation runs, which is why ShowSection checks it before use.
 /// </summary>
 private FlowLayoutPanel infoNavigation;
 private readonly ComboBox planAircraft;
 private readonly ComboBox planMap;
 private readonly ComboBox planFrom;
 private readonly ComboBox planTo;
 private readonly ComboBox planFix;
 private readonly TextBox planSearch, planCallsign, mapCallsign;
 private readonly DataGridView planGrid;
 private readonly List<PlanPoint> planLegs = new List<PlanPoint>(), planNavigation = new List<PlanPoint>();
 private readonly Label planSummary, planOutcome;
 private object planCatalog;
 private bool catalogLoading, planChanging, planSaving;
 private string lastPlanMap = "";
 private readonly ComboBox sheetRules, sheetAlternate, sheetSecondAlternate;
 private readonly Dictionary<string,TextBox> sheetFields = new Dictionary<string,TextBox>();
 private readonly NumericUpDown sheetCount;
 private readonly List<Button> planUseButtons = new List<Button>();
 private readonly Label sheetIdentity = new Label(), sheetRoute = new Label(), sheetTiming = new Label(), sheetMessage = new Label();
 private Button sheetUse, planReview;
 private readonly Label planHelp = new Label{Dock=DockStyle.Fill,ForeColor=Brand.Muted}, planFooterSummary = new Label{Dock=DockStyle.Fill,ForeColor=Brand.Ink};
 private Panel optionalFlightDetails;
 private Button optionalDetailsToggle;
 private string lastPlanEndpoints = "";
 private string planValidationMessage = "";
 private readonly TabControl planningTabs = new TabControl{Dock=DockStyle.Fill};
 private readonly PlanningCanvas planningCanvas = new PlanningCanvas();
 private readonly ComboBox sidRunway, starRunway, sidChoice, starChoice, airwayChoice;
 private string selectedAirway = "";
 private object[] selectedAirwayEdges = new object[0];
 private readonly Label procedureOrigin=new Label{Dock=DockStyle.Fill}, procedureDestination=new Label{Dock=DockStyle.Fill};
 private readonly TextBox procedureInfo=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Brand.Paper,ForeColor=Brand.Ink};
 private readonly List<PlanProcedure> planProcedures = new List<PlanProcedure>();
 private readonly List<Label> routeSuggestionLabels = new List<Label>();
 private readonly List<Button> routeSuggestionButtons = new List<Button>();
 private readonly List<Button> routeRetryButtons = new List<Button>();
 private readonly List<Button> routeAccountButtons = new List<Button>();
 private string planningAccessMessage = "Connecting to Companion…";
 private bool filteringProcedures, departureRunwayChosen, arrivalRunwayChosen;
 private int routeSuggestionRevision;
 private object routeSuggestion;
 private string plannedRoutingKind = "";
 private string plannedDeparture = "";
 private string plannedArrival = "";
 private Panel manualRouteControls;
 private Button manualRouteToggle;
 private Button addMapFix;
 private readonly TabPage logbookPage = new TabPage("Captain's log");
 private readonly Label careerStatus = new Label { Dock = DockStyle.Top, Height = 44 };
 private readonly ListBox flightsList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
 private readonly RichTextBox flightDetail = ReadOnlyRichTextBox(), medalDetail = ReadOnlyRichTextBox();
 private readonly TextBox flightNotes = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 4000 };
 private readonly Button saveNotes = new Button { Text = "Save flight notes", Dock = DockStyle.Right, Width = 140 };
 private object[] careerFlights = new object[0];
 private bool careerBusy;
 private string careerFlightId = "";
 private string careerOwner = "";
 /// <summary>
 /// embedded defaults to false and multiplayerFlights to true; most fields must be assigned here
 /// because they are readonly.
 /// </summary>
 internal Window(string connection, string assets, Action account, bool embedded=false, bool multiplayerFlights=true){
  client=new Client(connection);signIn=account;this.assets=assets;this.multiplayerFlights=multiplayerFlights;
  Text="ATLAS Companion";FormBorderStyle=FormBorderStyle.None;Padding=new Padding(8);DoubleBuffered=true;Width=1220;Height=820;MinimumSize=new Size(800,600);StartPosition=FormStartPosition.CenterParent;
  BackColor=Brand.Paper;ForeColor=Brand.Ink;Font=Brand.BodyFont(10);
  // 1500 ms is the poll period, and each tick awaits a full poll before the next work in that
  // tick.
  timer=new System.Windows.Forms.Timer{Interval=1500};status=new Label();instruments=new Label();taxiInstruction=new Label();
  tabs=new WorkspaceTabs();clearance=ReadOnlyRichTextBox();comms=ReadOnlyRichTextBox();briefing=ReadOnlyRichTextBox();
  // The redraw callback reads the map field when it runs rather than when it is created, and it
  // skips repainting once the form is disposed.
  offlineBackground=new OfflineBackground(client,
   ()=>{if(!IsDisposed){map.Invalidate();planningCanvas.Invalidate();}});
  // The taxi canvas gets no background; only the moving map and the planning canvas draw the
  // shared offline background.
  map=new MapCanvas();taxi=new MapCanvas{TaxiMode=true};map.Background=planningCanvas.Background=offlineBackground;
  // A single AirportLayouts instance, loaded from the assets folder, serves both the moving map
  // and the taxi view.
  airportLayouts=new AirportLayouts(assets);map.Layouts=taxi.Layouts=airportLayouts;
  chart=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom};
  charts=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=600};
  chartIds=new List<string>();chartPage=new TabPage("Charts");
  planPage=new TabPage("Plan a route");export=new Button{Text="Save planned DTC…",AutoSize=true};
  planAircraft=PlanCombo();planMap=PlanCombo();planFrom=PlanCombo();planTo=PlanCombo();planFix=PlanCombo();planSearch=new TextBox{Dock=DockStyle.Fill};
  planCallsign=new TextBox{Dock=DockStyle.Fill,MaxLength=40,AccessibleName="Flight plan callsign"};
  mapCallsign=new TextBox{Dock=DockStyle.Fill,MaxLength=40,AccessibleName="Flight plan callsign"};
  planGrid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false};
  planSummary=new Label{Dock=DockStyle.Fill};planOutcome=new Label{Dock=DockStyle.Fill};
  sheetRules=PlanCombo();sheetAlternate=PlanCombo();sheetSecondAlternate=PlanCombo();
  sheetCount=new NumericUpDown{Minimum=1,Maximum=99,Value=1,DecimalPlaces=0};
  sidRunway=PlanCombo();starRunway=PlanCombo();sidChoice=PlanCombo();starChoice=PlanCombo();airwayChoice=PlanCombo();
  // The rows are an 80 px header, a 32 px status line, a 42 px instrument line, and the remaining
  // height for the tabs.
  TableLayoutPanel rootLayout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new Padding(18,0,18,18)};
  rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,80));rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
  rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));Controls.Add(rootLayout);
  rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  // The negative horizontal margin cancels the root layout's 18 px side padding, so the header and
  // its bottom rule span the full width.
  Panel header=new Panel{Dock=DockStyle.Fill,BackColor=Brand.Paper,Margin=new Padding(-18,0,-18,12),Padding=new Padding(10,8,8,8)};header.Paint+=header_Paint;
  var brandMark=new BrandMark();
  var title=new Label{Text="Companion",ForeColor=Brand.Muted,Font=Brand.BodyFont(12),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
  var titleBar=new FlowLayoutPanel{Dock=DockStyle.Right,AutoSize=false,Width=347,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Padding=new Padding(0,7,0,0),BackColor=header.BackColor};
  titleBar.Controls.Add(HeaderButton("Pilot account",106,delegate{if(signIn!=null)signIn();}));
  // expanded captures the size at construction (1220×820), and compactButton is declared null
  // first so the lambda can refer to it. Toggling switches between that size and MinimumSize
  // (800×600).
  bool compact=false;Size expanded=Size;Button compactButton=null;compactButton=HeaderButton("Compact",80,delegate{compact=!compact;SetCompact(compact,expanded,compactButton);});titleBar.Controls.Add(compactButton);
  var minimise=HeaderButton("−",42,delegate{WindowState=FormWindowState.Minimized;});minimise.Font=new Font("Segoe UI",16);minimise.AccessibleName="Minimise Companion";titleBar.Controls.Add(minimise);
  var maximise=HeaderButton("□",42,delegate{ToggleMaximize();});maximise.Font=new Font("Segoe UI",16);maximise.AccessibleName="Maximise or restore Companion";titleBar.Controls.Add(maximise);
  // The close button overrides the shared hover colour with red.
  var close=HeaderButton("×",42,delegate{Close();});close.Font=new Font("Segoe UI",16);close.AccessibleName="Close Companion";close.FlatAppearance.MouseOverBackColor=Color.FromArgb(166,48,48);titleBar.Controls.Add(close);
  header.Controls.Add(title);
  header.Controls.Add(titleBar);
  header.Controls.Add(brandMark);
  rootLayout.Controls.Add(header,0,0);
  // The header, brand mark and title all act as a title bar, since the form has no system border.
  foreach(Control dragArea in new Control[]{header,brandMark,title})dragArea.MouseDown+=delegate(object sender,MouseEventArgs e){
   if(e.Button!=MouseButtons.Left)return;
   // A left double-click maximises or restores instead of starting a drag.
   if(e.Clicks==2){ToggleMaximize();return;}
   // MaximizedBounds is set to the current screen's working area before each drag, so maximising
   // the borderless form leaves the taskbar visible on whichever monitor the window is on.
   MaximizedBounds=Screen.FromControl(this).WorkingArea;ReleaseCapture();SendMessage(Handle,161,(IntPtr)2,IntPtr.Zero);
  };
  status.Dock=DockStyle.Fill;status.ForeColor=Brand.Muted;status.Text="Connecting to your pilot session…";rootLayout.Controls.Add(status,0,1);
  instruments.Dock=DockStyle.Fill;instruments.Font=new Font(Brand.Mono,10);rootLayout.Controls.Add(instruments,0,2);
  // With owner draw, every tab is filled by this handler: the selected tab gets yellow, the others
  // the form colour, and the text is centred.
  tabs.Dock=DockStyle.Fill;tabs.DrawMode=TabDrawMode.OwnerDrawFixed;tabs.Padding=new Point(13,9);tabs.DrawItem+=delegate(object sender,DrawItemEventArgs e){
   bool selected=e.Index==tabs.SelectedIndex;using(SolidBrush back=new SolidBrush(selected?Brand.Yellow:BackColor))e.Graphics.FillRectangle(back,e.Bounds);
   TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,Font,e.Bounds,ForeColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
  };rootLayout.Controls.Add(tabs,0,3);
  // The moving map's third argument is true only when vr.html exists in the assets folder; the
  // taxi map always gets false.
  AddMap("Moving map",map,File.Exists(Path.Combine(assets,"vr.html")));AddText("Clearance",clearance);AddMap("Taxi",taxi,false);AddText("Comms",comms);AddText("Mission briefing",briefing);
  var chartTray=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42};chartTray.Controls.Add(charts);chartTray.Controls.Add(Button("Refresh",async delegate{await LoadChart(true);}));
  // Changing the chart selection loads without forcing, while the Refresh button passes true to
  // force a reload.
  chartPage.Controls.Add(chart);chartPage.Controls.Add(chartTray);tabs.TabPages.Add(chartPage);tabs.TabPages.Add(planPage);Planner();InstallLogbook();charts.SelectedIndexChanged+=async delegate{await LoadChart(false);};
  // Charts and the logbook are fetched when their tab is selected, not on every poll.
  tabs.SelectedIndexChanged+=async delegate{if(tabs.SelectedTab==chartPage)await LoadChart(false);if(tabs.SelectedTab==logbookPage)RefreshCareerAsync();};
  // The filing notice is compared across the awaited poll; if it changed, lastPlanMap and the
  // validation message are cleared before the plan access and flight sheet are rebuilt.
  timer.Tick+=async delegate{
   string last=lastFilingNotice;
   await Poll();
   if(multiplayerFlights)await RefreshMultiplayerAsync();
   if(last!=lastFilingNotice){lastPlanMap="";planValidationMessage="";UpdatePlanAccess();RefreshFlightSheet();}
  };
  Shown+=this_Shown;
  // Embedded mode makes the form a child control: no taskbar entry, no minimum size, the header
  // hidden and its row collapsed to 0, and tighter padding.
  if(embedded){TopLevel=false;ShowInTaskbar=false;MinimumSize=Size.Empty;Padding=Padding.Empty;header.Visible=false;rootLayout.RowStyles[0].Height=0;rootLayout.Padding=new Padding(8,0,8,8);}
  // Resources are released when the form closes, not only on Dispose.
  FormClosed+=delegate{DisposeResources();};
 }
 /// <summary>
 /// The tab headers are hidden by shrinking them to 1×1, and a button strip takes over navigation
 /// for the five information sections. The strip stays hidden until ShowSection asks for "Flight
 /// info".
 /// </summary>
 internal void UseShellNavigation(){
  tabs.HeadersHidden=true;tabs.Appearance=TabAppearance.FlatButtons;tabs.SizeMode=TabSizeMode.Fixed;tabs.ItemSize=new Size(1,1);
  infoNavigation=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,Visible=false,WrapContents=false};
  foreach(string section in new[]{"Clearance","Taxi","Comms","Mission briefing","Charts"})infoNavigation.Controls.Add(Button(section,delegate{SelectInnerSection(section);}));
  Controls.Add(infoNavigation);infoNavigation.BringToFront();
 }
 /// <summary>
 /// Matches on the page's visible text and selects the first match; an unknown name leaves the
 /// selection unchanged.
 /// </summary>
 private void SelectInnerSection(string name){foreach(TabPage page in tabs.TabPages)if(page.Text==name){tabs.SelectedTab=page;return;}}
 /// <summary>
 /// "Flight info" is a group rather than a page: it shows the section strip and opens Clearance,
 /// while any other name hides the strip and selects the page of that name.
 /// </summary>
 internal void ShowSection(string name){
  bool info=name=="Flight info";
  if(infoNavigation!=null)infoNavigation.Visible=info;
  SelectInnerSection(info?"Clearance":name);
  // The logbook is refreshed here as well, because selecting a page that is already current does
  // not raise SelectedIndexChanged.
  if(name=="Captain's log")RefreshCareerAsync();
 }
 /// <summary>
 /// The flag makes repeat calls do nothing. The timer is stopped before the client is disposed, so
 /// no later tick polls through a disposed client.
 /// </summary>
 private void DisposeResources(){
  if(resourcesDisposed)return;
  resourcesDisposed=true;timer.Stop();timer.Dispose();offlineBackground.Dispose();airportLayouts.Dispose();client.Dispose();
  // The chart image is disposed and cleared so the PictureBox is not left holding a disposed
  // bitmap.
  if(chart.Image!=null){chart.Image.Dispose();chart.Image=null;}
 }
 /// <summary>
 /// Only the disposing path releases managed resources; the finalizer path goes straight to the
 /// base class.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing)DisposeResources();base.Dispose(disposing);}
 /// <summary>
 /// Offline geography starts loading once the window is shown; the call is not awaited, so the form
 /// stays responsive while it loads.
 /// </summary>
 private void this_Shown(object sender,EventArgs e){timer.Start();LoadOfflineGeographyAsync(assets);}
 /// <summary>
 /// Returns an already completed task, so the multiplayer step in the timer tick finishes at once.
 /// </summary>
 private Task RefreshMultiplayerAsync(){return Task.CompletedTask;}
 /// <summary>
 /// Draws a one-pixel rule along the bottom edge of the header, using the header's current size on
 /// each paint.
 /// </summary>
 private void header_Paint(object sender,PaintEventArgs e){Control header=(Control)sender;using(Pen rule=new Pen(Brand.Rule))e.Graphics.DrawLine(rule,0,header.Height-1,header.Width,header.Height-1);}
 /// <summary>
 /// The button label names the next action: "Expand" while compact, "Compact" otherwise.
 /// </summary>
 private void SetCompact(bool compact,Size expanded,Button button){Size=compact?MinimumSize:expanded;button.Text=compact?"Expand":"Compact";}
 /// <summary>
 /// Flat, borderless header buttons with a hand cursor and the rule colour on hover; callers can
 /// override the font and hover colour, as the window buttons do.
 /// </summary>
 static Button HeaderButton(string text,int width,EventHandler action){
  Button button=new Button{Text=text,Width=width,Height=34,FlatStyle=FlatStyle.Flat,BackColor=Brand.Paper,ForeColor=Brand.Ink,Margin=new Padding(1,0,1,0),Cursor=Cursors.Hand};
  button.FlatAppearance.BorderSize=0;button.FlatAppearance.MouseOverBackColor=Brand.Rule;button.Click+=action;return button;
 }
 }
}
