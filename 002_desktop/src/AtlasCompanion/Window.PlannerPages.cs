/*
 * Builds the route-planning tab and the "Review & file" flight sheet, and keeps the sheet in step
 * with the chosen map, airports, procedures and legs. DispatchPage lays out the sheet and
 * registers each optional detail text box in sheetFields under a key. RefreshFlightSheet redraws
 * the identity, route and time-en-route text from the current selections. SheetRecord gathers the
 * inputs into a dictionary of strings that CheckFlightDetails validates, throwing
 * ArgumentException with a message meant for the user, and RestoreFlightDetails writes such a
 * dictionary back. Planner wires the waypoint grid and the map and endpoint handlers, and
 * ShowFlightRoster passes the flight dialog a callback that loads a shared route into the planner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace AtlasCompanion
{
    internal sealed partial class Window : Form
    {
        /// <summary>
        /// Lays out the flight sheet as a two-column grid, with labels in a fixed 170 px column and
        /// inputs filling the rest. The optional details sit in a nested table that starts hidden.
        /// </summary>
        TabPage DispatchPage()
        {
            var page = new TabPage("Review & file");
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Brand.Paper };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
                Padding = new Padding(16)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.Controls.Add(scroll); scroll.Controls.Add(grid);
            // Appends one auto-sized row to the given table: a label in column 0 and the control
            // filling column 1. The label text also becomes the control's AccessibleName. The same
            // helper serves both the main grid and the optional-details table.
            Action<TableLayoutPanel,string,Control> add = (target,label,control)=>{
                int r=target.RowCount++; target.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                target.Controls.Add(new Label{ Text=label, AutoSize=true, Anchor=AnchorStyles.Left }, 0, r);
                control.Dock=DockStyle.Fill; control.AccessibleName=label; control.Margin=new Padding(3,3,3,8);
                target.Controls.Add(control, 1, r);
            };
            Action<string,Control> addRow = (label,control) => add(grid,label,control);
            foreach(Label field in new[]{sheetIdentity,sheetRoute,sheetTiming,sheetMessage})
            {
                field.AutoSize=true; field.ForeColor=Brand.Ink;
            }
            // Keeps the route label wrapping inside the grid. 210 px is taken off for the label
            // column and padding, with a 140 px floor; for example, a 500 px grid gives a 290 px
            // maximum width.
            grid.SizeChanged += delegate{
                sheetRoute.MaximumSize=new Size(Math.Max(140,grid.ClientSize.Width-210),0);
            };
            addRow("Flight",sheetIdentity);
            addRow("Route",sheetRoute); addRow("Callsign (optional)",planCallsign);
            addRow("",new Label{Text="Leave blank to use your ATLAS host's callsign.",AutoSize=true,ForeColor=Brand.Muted});
            sheetRules.Items.AddRange(new object[]{"IFR","VFR"}); sheetRules.SelectedIndex=0;
            addRow("Flight rules",sheetRules);
            addRow("Aircraft in flight",sheetCount);
            addRow("",new Label{Text="This is a planned route. An IFR clearance still requires your radio request and readback.",
                AutoSize=true,MaximumSize=new Size(600,0),ForeColor=Brand.Muted});
            // This panel is added below as one row spanning both grid columns, so the nested table
            // can reuse the 170 px label column.
            optionalFlightDetails=new Panel{Dock=DockStyle.Top,AutoSize=true,Visible=false};
            var extra=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2};
            extra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));
            extra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            optionalFlightDetails.Controls.Add(extra);
            // Creates a length-limited text box and registers it in sheetFields under the key that
            // SheetRecord, CheckFlightDetails and RestoreFlightDetails read. Any edit clears the
            // current validation state.
            Action<string,string,int> detail=(key,label,limit)=>{
                var input=new TextBox{MaxLength=limit};
                input.TextChanged+=delegate{ClearPlanValidation();};
                // Dictionary.Add throws on a duplicate key, so each key can be registered only
                // once per sheetFields.
                sheetFields.Add(key,input); add(extra,label,input);
            };
            detail("aircraft_type","Aircraft type / variant",40);
            detail("departure_z","Departure (HHMM Z)",4);
            detail("speed_kt","Groundspeed (kt)",4);
            detail("altitude_ft","Altitude (ft)",6);
            add(extra,"Estimated time en route",sheetTiming);
            add(extra,"First alternate",sheetAlternate);
            add(extra,"Second alternate",sheetSecondAlternate);
            detail("endurance","Fuel endurance (H:MM)",5);
            detail("remarks","Pilot remarks",256);
            optionalDetailsToggle=Secondary(Button("+ Optional flight details",delegate{
                optionalFlightDetails.Visible=!optionalFlightDetails.Visible;
                optionalDetailsToggle.Text=optionalFlightDetails.Visible
                    ?"− Hide optional details":"+ Optional flight details";
                // Collapsing the details scrolls back to the top, so the view is not left past the
                // end of the shorter content.
                if(!optionalFlightDetails.Visible)scroll.AutoScrollPosition=Point.Empty;
            }));
            addRow("",optionalDetailsToggle);
            int row=grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(optionalFlightDetails,0,row);
            grid.SetColumnSpan(optionalFlightDetails,2);

            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
            // Index 1 of planningTabs is the route planner; ShowFlightRoster switches to the same
            // index.
            actions.Controls.Add(Secondary(Button("Back to map",delegate{planningTabs.SelectedIndex=1;})));
            actions.Controls.Add(Secondary(Button("Save plan…",delegate{SavePlan();})));
            // The sheet is refreshed after opening so it shows the route and timing of the loaded
            // plan.
            actions.Controls.Add(Secondary(Button("Open plan…",delegate{OpenPlan();RefreshFlightSheet();})));
            export.Text="Export DTC…"; export.AutoSize=true; export.BackColor=SystemColors.Control; export.Click+=ExportClicked;
            actions.Controls.Add(export);addRow("",actions);
            planSummary.AutoSize=true; addRow("",planSummary);
            sheetCount.ValueChanged+=delegate{ClearPlanValidation();};
            sheetAlternate.SelectedIndexChanged+=delegate{ClearPlanValidation();};
            sheetSecondAlternate.SelectedIndexChanged+=delegate{ClearPlanValidation();};
            // Changing the flight rules also calls UpdatePlanAccess.
            sheetRules.SelectedIndexChanged+=delegate{RefreshFlightSheet();UpdatePlanAccess();};
            // Groundspeed feeds the time-en-route line, so each edit recomputes the sheet.
            sheetFields["speed_kt"].TextChanged+=delegate{RefreshFlightSheet();};
            return page;
        }
        /// <summary>
        /// Does nothing while sheetUse is null.
        /// </summary>
        void RefreshFlightSheet()
        {
            if(sheetUse==null)return;
            var points=FullPlan();
            string callsign=planCallsign.Text.Trim();
            // Joins the callsign, or "Host callsign" when it is blank, with the aircraft and the
            // map, dropping empty parts. Convert.ToString returns an empty string for a null
            // selection, so a missing aircraft or map is simply left out.
            sheetIdentity.Text=string.Join(" · ",new[]{
                callsign==""?"Host callsign":callsign,
                Convert.ToString(planAircraft.SelectedItem),
                Convert.ToString(planMap.SelectedItem)
            }.Where(x=>x!=""));
            // Route order is departure, SID, airway, enroute legs, STAR, destination; any part not
            // chosen is skipped.
            var names=new List<string>();
            if(planFrom.SelectedItem is PlanPoint)names.Add(((PlanPoint)planFrom.SelectedItem).RouteName);
            if(SelectedSid!=null)names.Add(SelectedSid.ToString());
            if(!string.IsNullOrEmpty(selectedAirway))names.Add(selectedAirway);
            names.AddRange(planLegs.Select(p=>p.RouteName));
            if(SelectedStar!=null)names.Add(SelectedStar.ToString());
            if(planTo.SelectedItem is PlanPoint)names.Add(((PlanPoint)planTo.SelectedItem).RouteName);
            sheetRoute.Text=names.Count==0?"Choose airports above.":string.Join(" → ",names);
            sheetTiming.Text="Enter a planned groundspeed and choose both airports.";
            int speed;
            // Timing is computed only when both airports are chosen and the groundspeed parses to
            // a value from 1 to 3000 kt; otherwise the prompt above stays.
            if(planFrom.SelectedItem is PlanPoint && planTo.SelectedItem is PlanPoint &&
               int.TryParse(sheetFields["speed_kt"].Text,out speed)&&speed>0&&speed<=3000){
                double nm=0; bool vector=false;
                // Only legs that IsDrawnPlanLeg accepts add distance. A single other leg marks the
                // route as crossing a vector or discontinuity, and no time is shown.
                for(int index=1;index<points.Count;index++)
                    if(IsDrawnPlanLeg(points[index-1],points[index]))
                        nm+=PlanPoint.Distance(points[index-1],points[index]);
                    else vector=true;
                // Minutes are rounded up. For example, 150 NM at 240 kt is 37.5 minutes, so 38,
                // shown as "0 h 38 min · 150.0 NM at 240 kt".
                int minutes=(int)Math.Ceiling(60*nm/speed);
                sheetTiming.Text=vector?"Unavailable across a vector or route discontinuity.":
                    string.Format("{0} h {1:00} min · {2:0.0} NM at {3} kt",minutes/60,minutes%60,nm,speed);
            }
            sheetUse.Text="Use this route";
        }
        /// <summary>
        /// Does nothing while sheetUse is null. Both alternate lists are rebuilt as "None" at index
        /// 0 followed by every entry in planFrom, so they offer the same airports as the departure
        /// list.
        /// </summary>
        void ResetFlightDetails()
        {
            if(sheetUse==null)return;
            foreach(var field in sheetFields.Values)field.Clear();
            sheetCount.Value=1; sheetRules.SelectedIndex=0;
            foreach(var combo in new[]{sheetAlternate,sheetSecondAlternate}){
                combo.Items.Clear(); combo.Items.Add("None");
                foreach(object item in planFrom.Items)combo.Items.Add(item);
                combo.SelectedIndex=0;
            }
        }
        /// <summary>
        /// Requires a destination to be selected and every planFrom item to be a PlanPoint;
        /// otherwise the casts throw before validation runs. The count is written in invariant
        /// culture so CheckFlightDetails can parse it.
        /// </summary>
        Dictionary<string,object> SheetRecord()
        {
            var result=new Dictionary<string,object>{
                {"rules",SheetRules},
                {"alternate",AlternateId(sheetAlternate)},
                {"alternate_2",AlternateId(sheetSecondAlternate)}
            };
            foreach(var pair in sheetFields)result[pair.Key]=pair.Value.Text.Trim();
            result["count"]=sheetCount.Value.ToString(CultureInfo.InvariantCulture);
            CheckFlightDetails(result,
                planFrom.Items.Cast<PlanPoint>().Select(p=>p.Id),((PlanPoint)planTo.SelectedItem).Id);
            return result;
        }
        /// <summary>
        /// Validates a details dictionary, whether built from the sheet or restored from elsewhere.
        /// It returns normally when valid and throws ArgumentException with a message for the user
        /// otherwise. Empty strings count as "not given" for every field.
        /// </summary>
        static void CheckFlightDetails(Dictionary<string,object> details,
            IEnumerable<string> airports,string destination)
        {
            // Every value must be a string, so a non-string entry is rejected by its key before
            // any field is read.
            foreach(var detail in details)if(!(detail.Value is string))
                throw new ArgumentException("Invalid flight plan detail: "+detail.Key);
            string rules=Data.Str(details,"rules"),count=Data.Str(details,"count"),
                speed=Data.Str(details,"speed_kt"),altitude=Data.Str(details,"altitude_ft"),
                departure=Data.Str(details,"departure_z"),endurance=Data.Str(details,"endurance"),
                alternate=Data.Str(details,"alternate"),alternate2=Data.Str(details,"alternate_2");
            if(rules!=""&&rules!="IFR"&&rules!="VFR")throw new ArgumentException("Choose IFR or VFR.");
            string[] values={count,speed,altitude};
            var limits=new[]{99,3000,120000}; var labels=new[]{
                "Aircraft count","Groundspeed in knots","Altitude in feet"};
            // NumberStyles.None rejects signs, spaces and separators, so "+5" or "1,000" fail.
            // Count must be 1–99, groundspeed 1–3000, and altitude 0–120000, the only field that
            // allows zero.
            for(int i=0;i<values.Length;i++)if(values[i]!=""&&(!int.TryParse(values[i],
                NumberStyles.None,CultureInfo.InvariantCulture,out int number)||
                number<(i==2?0:1)||number>limits[i]))
                throw new ArgumentException(labels[i]+" must be a whole number from "+
                    (i==2?0:1)+" to "+limits[i]+".");
            // Four-digit Zulu time from 0000 to 2359, such as 2030; 2400 and 960 are rejected.
            if(departure!=""&&!System.Text.RegularExpressions.Regex.IsMatch(departure,@"\A(?:[01][0-9]|2[0-3])[0-5][0-9]\z"))
                throw new ArgumentException("Enter mission departure in Zulu, for example 2030.");
            // One- or two-digit hours and two-digit minutes below 60, such as 2:45 or 12:05; 2:60
            // is rejected.
            if(endurance!=""&&!System.Text.RegularExpressions.Regex.IsMatch(endurance,@"\A[0-9]{1,2}:[0-5][0-9]\z"))
                throw new ArgumentException("Enter fuel endurance in hours and minutes, for example 2:45.");
            // Each alternate given must be an airport id on this map and not the destination. A
            // second alternate also requires a first one that differs from it.
            if(new[]{alternate,alternate2}.Any(x=>x!=""&&(!airports.Contains(x)||x==destination))||
                (alternate2!=""&&(alternate==""||alternate==alternate2)))
                throw new ArgumentException("Choose distinct alternates on this map, starting with the first alternate.");
            // These caps match the MaxLength of the sheet's text boxes and also apply to records
            // that never passed through them.
            if(Data.Str(details,"remarks").Length>256||Data.Str(details,"aircraft_type").Length>40)
                throw new ArgumentException("Aircraft type or remarks are too long.");
        }
        /// <summary>
        /// Does nothing while sheetUse is null. An empty count restores 1, and any rules value
        /// other than "VFR" selects IFR.
        /// </summary>
        void RestoreFlightDetails(Dictionary<string,object> details)
        {
            if(sheetUse==null)return;
            foreach(var pair in sheetFields)pair.Value.Text=Data.Str(details,pair.Key);
            string count=Data.Str(details,"count");
            sheetCount.Value=count==""?1:decimal.Parse(count,CultureInfo.InvariantCulture);
            sheetRules.SelectedItem=Data.Str(details,"rules")=="VFR"?"VFR":"IFR";
            foreach(var combo in new[]{sheetAlternate,sheetSecondAlternate}){
                string id=Data.Str(details,combo==sheetAlternate?"alternate":"alternate_2");
                // Alternates are matched by PlanPoint Id. When no entry matches, the combo keeps
                // its current selection.
                foreach(var point in combo.Items.OfType<PlanPoint>())
                    if(point.Id==id){combo.SelectedItem=point;break;}
            }
        }
        /// <summary>
        /// Builds plain briefing text: the mission name, a heading chosen by coalition_verified,
        /// the description, then named sections.
        /// </summary>
        internal static string BriefingText(object mission)
        {
            var text=new StringBuilder(Data.Str(mission,"name")); text.Append("\n\n");
            bool verified=Data.Yes(Data.Get(mission,"coalition_verified"));
            string side=Data.Str(mission,"coalition"), description=Data.Str(mission,"description");
            text.Append(verified?side.ToUpperInvariant()+" COALITION BRIEFING\n\n":
                "Common briefing · coalition briefing unavailable\n\n");
            if(description!=""){text.Append(description);text.Append("\n\n");}
            bool any=false;
            // Sections are added only for a verified blue, red or neutrals coalition, in this
            // fixed order, and empty sections are skipped.
            if(verified&&(side=="blue"||side=="red"||side=="neutrals"))
            {
                string[] order={"situation","mission","execution","administration","command"};
                foreach(var name in order)
                {
                    string body=Data.Str(Data.Get(mission,"sections"),name);
                    if(body=="")continue;
                    any=true; text.Append(name.ToUpperInvariant()); text.Append("\n"); text.Append(body); text.Append("\n\n");
                }
            }
            // Fallback text: a verified mission with no sections, including an unrecognised side,
            // gets the "no coalition-specific" line. An unverified mission gets the DCS line only
            // when it also has no description.
            if(!any)text.Append(verified?"No coalition-specific instructions supplied by this mission.":
                description==""?"No briefing text supplied by DCS.":"");
            return text.ToString();
        }
        /// <summary>
        /// Lays out the waypoint search, grid and actions in a four-column table.
        /// </summary>
        void Planner()
        {
            var planningArea=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=4,RowCount=5,
                MinimumSize=new Size(0,300)};
            planningArea.Controls.Add(panel);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
            // Row 2, the waypoint grid, takes all remaining height; the other rows have fixed
            // heights, and the 0 in this array is never used.
            int[] heights={34,36,0,72,28};
            for(int i=0;i<heights.Length;i++)panel.RowStyles.Add(new RowStyle(i==2?SizeType.Percent:
                SizeType.Absolute,i==2?100:heights[i]));
            planPage.Controls.Add(planningArea);
            // The two callsign boxes mirror each other. Each copies only when the text differs, so
            // the handlers do not keep triggering each other.
            planCallsign.TextChanged += delegate { if (mapCallsign.Text != planCallsign.Text) mapCallsign.Text = planCallsign.Text; };
            mapCallsign.TextChanged += delegate { if (planCallsign.Text != mapCallsign.Text) planCallsign.Text = mapCallsign.Text; };
            panel.Controls.Add(new Label(){Text="Find a fix",AutoSize=true,Anchor=AnchorStyles.Left},0,0);
            panel.Controls.Add(planSearch,1,0); panel.SetColumnSpan(planSearch,3);
            planSearch.AccessibleName="Search navigation points by name or identifier";
            panel.Controls.Add(planFix,0,1); panel.SetColumnSpan(planFix,3);
            panel.Controls.Add(Button("Add fix",delegate{AddPlanPoint(planFix.SelectedItem as PlanPoint);}),3,1);
            planGrid.BackgroundColor=Brand.Paper;planGrid.BorderStyle=BorderStyle.None;
            planGrid.Columns.Add("number","#");planGrid.Columns[0].FillWeight=25;
            planGrid.Columns.Add("name","Waypoint");planGrid.Columns[1].FillWeight=140;
            planGrid.Columns.Add("latitude","Latitude");planGrid.Columns.Add("longitude","Longitude");
            planGrid.Columns.Add("bearing","Leg °T");planGrid.Columns[4].FillWeight=55;
            planGrid.Columns.Add("distance","Leg NM");planGrid.Columns[5].FillWeight=55;
            // Sorting is turned off so the rows always stay in route order, which Move up and Move
            // down rely on.
            foreach(DataGridViewColumn column in planGrid.Columns)column.SortMode=DataGridViewColumnSortMode.NotSortable;
            panel.Controls.Add(planGrid,0,2);panel.SetColumnSpan(planGrid,4);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=true};
            actions.Controls.Add(Secondary(Button("Custom point",delegate{EditPlanPoint(false);})));
            actions.Controls.Add(Secondary(Button("Edit waypoint",delegate{EditPlanPoint(true);})));
            actions.Controls.Add(Secondary(Button("Move up",delegate{MovePlanPoint(-1);})));
            actions.Controls.Add(Secondary(Button("Move down",delegate{MovePlanPoint(1);})));
            actions.Controls.Add(Secondary(Button("Remove",delegate{RemovePlanPoint();})));
            panel.Controls.Add(actions,0,3);panel.SetColumnSpan(actions,4);
            var instructions=new Label{Text="Select an enroute waypoint to edit it. Airport and procedure points are set on the map.",
                Dock=DockStyle.Fill,ForeColor=Brand.Muted};
            panel.Controls.Add(instructions,0,4);panel.SetColumnSpan(instructions,4);
            planSearch.TextChanged+=delegate{FilterPlanPoints();};
            // planChanging stops this handler from running while the selection is being reverted.
            // If the user cancels while the route has legs or procedures, the previous map is put
            // back and nothing is cleared.
            planMap.SelectedIndexChanged+=delegate{
                if(planChanging)return;
                if(planLegs.Count>0||SelectedSid!=null||SelectedStar!=null){
                    if(MessageBox.Show(this,"Changing maps clears this route. Save your plan first if you want to keep it.\n\nChange map?",
                        "Plan a route",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK){
                        planChanging=true;planMap.SelectedItem=lastPlanMap;planChanging=false;return;
                    }
                }
                ChangePlanMap();
            };
            // Endpoint changes are ignored while planChanging is set. Otherwise they update the
            // procedure airport for the changed side, redraw the plan and request a route
            // suggestion.
            planFrom.SelectedIndexChanged+=delegate{if(!planChanging){PlannerEndpointsChanged();RefreshProcedureAirport(true);RenderPlan(-1);SuggestRouteAsync();}};
            planTo.SelectedIndexChanged+=delegate{if(!planChanging){PlannerEndpointsChanged();RefreshProcedureAirport(false);RenderPlan(-1);SuggestRouteAsync();}};
            planAircraft.SelectedIndexChanged+=delegate{RenderPlan(-1);SuggestRouteAsync();};
            planGrid.CellDoubleClick+=delegate(object sender,DataGridViewCellEventArgs e){
                if(e.RowIndex>=0)EditPlanPoint(true);
            };
            export.Enabled=false; planOutcome.Text="";
            SetupPlanningMap(planningArea);
        }
        /// <summary>
        /// Lays out a label, an input that stretches, and a hint in three columns.
        /// </summary>
        static Control CallsignControls(TextBox input)
        {
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty};
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label{Text="Callsign",AutoSize=true,Anchor=AnchorStyles.Left},0,0);
            panel.Controls.Add(input,1,0);
            panel.Controls.Add(new Label{Text="Blank uses host default",AutoSize=true,Anchor=AnchorStyles.Left,
                ForeColor=Brand.Muted},2,0);
            return panel;
        }
        /// <summary>
        /// Returns "" for null. Anything other than a string, or any character outside letters,
        /// digits, spaces and hyphens, is rejected.
        /// </summary>
        static string NormalizePlanCallsign(object value)
        {
            if(value==null)return "";
            if(!(value is string text)||!System.Text.RegularExpressions.Regex.IsMatch(text,@"\A[A-Za-z0-9 -]*\z"))
                throw new ArgumentException("Use up to 40 letters, numbers, spaces or hyphens for your callsign.");
            // Collapses runs of spaces and trims the ends; for example, "  Viper  1-1 " becomes
            // "Viper 1-1".
            text=string.Join(" ",text.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries));
            // After collapsing, a callsign must be at most 40 characters, start and end with a
            // letter or digit, and use single spaces or hyphens between parts, so "Viper--1" and
            // "-" are rejected.
            if(text!="" && (text.Length>40 ||
                !System.Text.RegularExpressions.Regex.IsMatch(text,@"\A[A-Za-z0-9]+(?:[ -][A-Za-z0-9]+)*\z")))
                throw new ArgumentException("Use up to 40 letters, numbers, spaces or hyphens for your callsign.");
            return text;
        }
        void AddFlightButtons(FlowLayoutPanel bar)
        {
            bar.Controls.Add(Button("Create flight",delegate{ShowFlightRoster(true);}));
            bar.Controls.Add(Button("Find flights",delegate{ShowFlightRoster(false);}));
        }
        void ShowFlightRoster(bool createMode)
        {
            // A route is offered for sharing only when both airports are chosen and the rules are
            // IFR; otherwise null is passed.
            bool hasPlan=planFrom.SelectedItem is PlanPoint && planTo.SelectedItem is PlanPoint;
            ShowFlights(this,client,signIn,createMode,planCallsign.Text,
                hasPlan && SheetRules=="IFR"?(Func<object>)SharedRouteRecord:null,
                delegate(Form dialog,object route){
                    // Returning false leaves the planner unchanged when the user declines to
                    // replace an existing route.
                    if(hasPlan && MessageBox.Show(dialog,"Replace the route in the planner with the shared flight route?",
                        "Open shared route",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return false;
                    // The planner's current aircraft and callsign are written into the restored
                    // values, so they are kept when RestorePlan loads the shared route.
                    var values=Data.Map(route);values["aircraft"]=Convert.ToString(planAircraft.SelectedItem);
                    values["callsign"]=planCallsign.Text;RestorePlan(values);planningTabs.SelectedIndex=1;
                    planOutcome.Text="Shared flight route opened as a draft.";
                    procedureInfo.Text=planOutcome.Text;
                    return true;
                });
        }
    }
}
