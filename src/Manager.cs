/*
 * Runs the main window of a backup-retention manager. A left navigation list switches among nine
 * pages. Navigate rebuilds the header, toolbar and grid columns for the chosen page, then
 * RefreshView reloads settings and history from the Store and RenderRows fills the grid. Grid rows
 * carry their Entry or HistoryItem in Tag, and Details enables the shared command buttons from
 * that selection. Pages 7 and 8 replace the grid with a list of setting rows built by
 * BuildSettings, each opening a dialog, text viewer or import/export flow. A four-second timer
 * keeps the view current and starts a daily version check.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
namespace PrireLix {
sealed class Manager:Form{
 const string Website="https://product.example/";
 /// <summary>
 /// Page titles, indexed by page number. Navigate, the grid's empty-state text and RenderRows all
 /// branch on these indices: 0 dashboard, 1 to 3 entry views, 4 history, 5 reports, 6 alerts, 7 and
 /// 8 settings lists.
 /// </summary>
 static readonly string[] Pages={"Dashboard","Backup locations","Retention policies","Schedules","Job history","Reports","Alerts","Settings","Help & support"};
 /// <summary>
 /// Glyphs painted beside each navigation button, matched to Pages by index, so both arrays must
 /// keep the same length and order.
 /// </summary>
 static readonly string[] Icons={"\uE80F","\uE8B7","\uE8A1","\uE787","\uE81C","\uE9D2","\uEA8F","\uE713","\uE897"};
 static readonly Font Glyph=new Font("Segoe MDL2 Assets",13);
 static readonly Font Metric=new Font("Segoe UI Semibold",17);
 /// <summary>
 /// UTC time after which the timer's tick triggers an automatic version check. It is pushed one day
 /// ahead whenever a check starts.
 /// </summary>
 DateTime nextCheck;
 /// <summary>
 /// Set while a version check is in flight, so overlapping timer and manual checks return early
 /// instead of stacking.
 /// </summary>
 bool checking;
 readonly Store store;
 readonly List<Button> links=new List<Button>();
 /// <summary>
 /// title shows the page name, status the service state, detail the bottom summary strip,
 /// description the page explanation, and edition the licence edition with the version.
 /// </summary>
 readonly Label title=Ui.Label("",Ui.Heading),status=Ui.Label("",null),detail=Ui.Label("",null),description=Ui.Label("",null),edition=Ui.Label("",null);
 readonly Panel content=new Panel{Dock=DockStyle.Fill};
 /// <summary>
 /// One timer drives two Tick handlers: the periodic RefreshView(false) added in the constructor
 /// and the version-check handler added in LaunchTools.
 /// </summary>
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=4000};
 readonly Button start,pauseAll;
 readonly FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,7,0,10)};
 /// <summary>
 /// Holds eight metric cards in two rows of four. The second row is shown only on the dashboard.
 /// </summary>
 readonly TableLayoutPanel metrics=new TableLayoutPanel{Dock=DockStyle.Top,Height=98,ColumnCount=4};
 readonly DataGridView grid=new DataGridView();
 readonly TextBox search=new TextBox{Width=205,AccessibleName="Search history"};
 readonly ComboBox kind=new ComboBox{Width=120,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Event type"};
 readonly DateTimePicker from=DateFilter("From date"),until=DateFilter("Through date");
 /// <summary>
 /// Keyed by the button text given to Command. Tools and Details look buttons up by those exact
 /// strings, so a rename must match in every place.
 /// </summary>
 readonly Dictionary<string,Button> commands=new Dictionary<string,Button>();
 /// <summary>
 /// Shown instead of the grid view on pages 7 and 8.
 /// </summary>
 readonly Panel settings=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
 Settings data;
 List<HistoryItem> history=new List<HistoryItem>();
 /// <summary>
 /// Stays -1 until the first Navigate, and RenderRows does nothing while it is negative.
 /// </summary>
 int page=-1;
 /// <summary>
 /// Write time of workspace.xml at the last reload. MinValue guarantees the first comparison in
 /// RefreshView differs.
 /// </summary>
 DateTime loaded=DateTime.MinValue;
 DateTime lastRefresh;
 /// <summary>
 /// True while the grid is being cleared or refilled. It stops SelectionChanged from calling
 /// Details and stops RenderRows from re-entering during a rebuild.
 /// </summary>
 bool rebuilding;
 bool professional;
 /// <summary>
 /// Null when RefreshView shows the service as not installed. Otherwise it holds the last observed
 /// service state.
 /// </summary>
 ServiceControllerStatus? service;
 /// <summary>
 /// Called once from the Shown handler, after the first Navigate. It schedules the next automatic
 /// check a day ahead, shows the setup wizard on a first launch with no entries, then checks for a
 /// newer version without user-facing errors.
 /// </summary>
 void LaunchTools(){timer.Tick+=(s,e)=>{if(DateTime.UtcNow>=nextCheck)CheckVersion(false);};
 nextCheck=DateTime.UtcNow.AddDays(1);
 // The marker file is written before the wizard opens, so cancelling the wizard still prevents it
 // from appearing on later launches.
 Ui.Guard(()=>{var f=Path.Combine(store.Root,"welcome.seen");if(data.Entries.Count==0 && !File.Exists(f)){File.WriteAllText(f,"1");Wizard();}});
 CheckVersion(false);
}
/// <summary>
/// Walks through three confirmation steps. Declining step 1 or 2, or cancelling the EntryDialog,
/// ends the wizard with nothing created.
/// </summary>
void Wizard(){if(!Ui.Confirm(this,"Set up a backup location","Step 1 of 3   Choose a dedicated backup folder. Free locks to the first saved destination. Have your storage credentials ready. You can reopen this wizard from Help.","Continue"))return;
if(!Ui.Confirm(this,"Choose a safe first policy","Step 2 of 3   Enter a name and location, then test the connection. Choose retention, safeguards and schedule. Leave deletion disabled for the first scan.","Configure"))return;
// Entry ids are captured before the dialog, so the newly saved entry can be found afterwards as
// the first id not in this snapshot.
var before=store.Read().Entries.Select(x=>x.Id).ToArray();
using(var edit=new EntryDialog(store,null,store.Read().Global,0,true))if(edit.ShowDialog(this)!=DialogResult.OK)return;
// RefreshView runs whether or not an entry was found. If the dialog saved nothing new, created is
// null and step 3 is skipped.
RefreshView(true);var created=store.Read().Entries.FirstOrDefault(x=>!before.Contains(x.Id));
// Queue's second argument true requests a preview only. The view then jumps to the dashboard to
// show the queued status.
if(created!=null && Ui.Confirm(this,"Preview your policy","Step 3 of 3   Queue a read-only service preview for "+created.Name+"? Review individual files in Job history. A preview never changes your scheduled settings.","Preview now"))
{store.Queue(created,true);Navigate(0);}
}
/// <summary>
/// async void so it can be attached to buttons and timer ticks. The manual flag decides whether "up
/// to date" and failure messages are shown. Automatic checks stay silent unless an update is found.
/// </summary>
async void CheckVersion(bool manual){
 if(checking)return;
 checking=true;
 // Rescheduled before the request, so a failed automatic check waits a full day rather than
 // retrying on every four-second tick.
 nextCheck=DateTime.UtcNow.AddDays(1);
 try{
  // The blocking request runs on the thread pool. The continuation resumes on the UI thread, so
  // the later dialog calls are safe.
  var text=await System.Threading.Tasks.Task.Run(()=>LaunchSupport.Request("/v1/version",null));
  var latest=new Version(text);
  // The form may have closed during the await, so no dialog is shown on a disposed window.
  if(IsDisposed)return;
  var installed=new Version(typeof(Manager).Assembly.GetName().Version.ToString(3));
  if(latest>installed){
   if(Ui.Confirm(this,"Retain "+latest+" is available","Installed version "+installed+". Open the downloads page to review the release?","View downloads"))
    OpenSite("downloads.html");
  }else if(manual)MessageBox.Show(this,"Retain "+installed+" is up to date.");
 }catch(Exception){if(manual && !IsDisposed)Ui.Error("Could not check the Dradetec version service. Try again later.");}
 finally{checking=false;}
}
/// <summary>
/// Releases this machine's online licence. It reads the stored key, confirms with the user, then
/// sends the deactivate request and clears local licence state under a lease. On success the app
/// returns to the free binding with everything paused.
/// </summary>
void ReleaseKey(){
 string key;
 {
  string old=store.Read().OnlineKey;
  // Throws before any prompt when no online key is stored, so nothing is sent.
  if(string.IsNullOrEmpty(old))throw new IOException("No online key on this computer.");
  if(!Ui.Confirm(this,"Release this computer?","Keep your original key for reactivation. This returns Retain to Free and pauses all locations. Active operations may finish.","Deactivate"))return;
  // The lease is held across both the remote release and the local change, so the key cannot be
  // replaced between them by another holder of the same lease name.
  using(store.Lease("licence-refresh",500)){
   key=OnlineLicensing.Unprotect(old);
   // Only the exact reply "released" counts as success. Any other reply throws before local state
   // is touched.
   if(LaunchSupport.Request("/v1/deactivate","{\"key\":\""+key+"\",\"machine\":\""+Licence.Machine+"\"}")!="released")throw new IOException("Release was not confirmed.");
   // Compares against the key read before the prompt. If it changed, the throw happens before any
   // field is cleared. Otherwise the token and licence are cleared, the global pause is set and
   // every entry's pending request is emptied.
   store.Change(s=>{if(s.OnlineKey!=old)throw new IOException("Licence changed during release. Check Licensing.");s.Token="";s.ClearOnlineLicence();s.Paused=true;
    foreach(var e in s.Entries)e.Pending="";Licence.RestoreFreeBinding(s);});
  }
 }
 // Runs only after the lease is released. The early return on a declined prompt skips it.
 RefreshView(true);MessageBox.Show(this,"Released. Activate your key on the new computer.");
}
/// <summary>
/// One method serves both directions: restore opens and imports a file, otherwise a save dialog
/// exports. Both use the same XML filter.
/// </summary>
void Transfer(bool restore){using(FileDialog d=restore?new OpenFileDialog():(FileDialog)new SaveFileDialog{FileName="Retain-policies.xml"}){
d.Filter="Retain policies (*.xml)|*.xml";if(d.ShowDialog(this)!=DialogResult.OK)return;
if(restore){
// Only the import asks for confirmation, because it changes the store. The export just writes a
// file.
if(!Ui.Confirm(this,"Import trusted policies?","Adds new locations and merges protected paths. Duplicates cancel the import. Free locks to the imported destination. Credentials are omitted. Review inherited accounts before testing. Imported locations start paused with deletion off.","Import"))return;
using(var input=File.OpenRead(d.FileName))LaunchSupport.Import(store,input);
RefreshView(true);
}else using(var output=File.Create(d.FileName))LaunchSupport.Export(store.Read(),output);
// Reached only when the import or export did not throw, so the success text never follows a failed
// transfer.
MessageBox.Show(this,restore?"Policies restored. Edit each location, verify its destination and credentials, then save before previewing or resuming.":"Policies saved. Keep this file private because it contains storage paths. It excludes passwords, licences, history and email settings.");
}}
/// <summary>
/// Builds a plain-text support report: version, UTC time, OS and runtime versions, service state,
/// remote-file support, entry count, global pause and up to 50 history events. The text is written
/// to disk only after the user picks a file, then displayed for review.
/// </summary>
void Diagnostics(){var b=new System.Text.StringBuilder();b.AppendLine("Retain "+typeof(Manager).Assembly.GetName().Version);b.AppendLine("UTC "+DateTime.UtcNow.ToString("u")+" Windows "+Environment.OSVersion.Version+" CLR "+Environment.Version);
b.AppendLine("Service "+Installer.Status()+" WinSCP available "+RemoteFiles.Available);var db=store.Read();b.AppendLine("Locations "+db.Entries.Count+" global pause "+db.Paused);
// History fields are limited to counts and timing. Kind collapses to Run or Configuration, and
// Status values outside the four known ones are written as "Other", so names, paths and messages
// are excluded.
foreach(var h in store.History().Take(50))b.AppendLine(new DateTime(h.Time).ToString("s")+" UTC "+(h.Kind=="Run"?"Run ":"Configuration ")+(new[]{"Success","Failed","Warning","Changed"}.Contains(h.Status)?h.Status:"Other")+" scanned="+h.Scanned+" deleted="+h.Deleted+" durationMs="+h.DurationMs);
using(var d=new SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName="Retain-diagnostics.txt"})if(d.ShowDialog(this)==DialogResult.OK){File.WriteAllText(d.FileName,b.ToString());ReadText("Review before sharing. Nothing was sent.",b.ToString());}}
/// <summary>
/// Created unchecked, so a date filter has no effect until the user ticks its box. RenderHistory
/// tests Checked before using Value.
/// </summary>
static DateTimePicker DateFilter(string label){return new DateTimePicker{ShowCheckBox=true,Checked=false,Width=147,Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",AccessibleName=label};}
 /// <summary>
 /// Builds the whole layout but loads no data. The first Navigate and RefreshView happen in the
 /// Shown handler.
 /// </summary>
 internal Manager(Store db){store=db;Text="PrireLix";Icon=Brand.AppIcon;Font=Ui.Regular;
 BackColor=Ui.Canvas;ForeColor=Ui.Ink;Size=new Size(1280,790);MinimumSize=new Size(890,620);StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;
 var nav=new Panel{Dock=DockStyle.Left,Width=226,BackColor=Color.White,Padding=new Padding(13,9,13,16)};
 var menu=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
 menu.Controls.Add(new Brand.Lockup{Height=92,Margin=new Padding(10,0,0,8)});
 // index copies i so each closure keeps its own page number. The extra top margin on index 7
 // separates Settings and Help from the other pages.
 for(int i=0;i<Pages.Length;i++){int index=i;var b=new Button{Text=Pages[i],UseMnemonic=false,AccessibleName=Pages[i],Width=181,Height=43,Margin=new Padding(0,i==7?23:2,0,0),FlatStyle=FlatStyle.Flat,
 TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(38,0,0,0),Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;b.FlatAppearance.MouseOverBackColor=Ui.Tint;
 // Draws the glyph in a square as tall as the button at its left edge, which the 38-pixel left
 // padding leaves free. It also draws a 3-pixel accent bar on the current page's button.
 b.Paint+=(s,a)=>{int h=b.Height;TextRenderer.DrawText(a.Graphics,Icons[index],Glyph,new Rectangle(0,0,h,h),b.ForeColor,
  TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(page==index)using(var bar=new SolidBrush(Ui.Purple))a.Graphics.FillRectangle(bar,0,0,3,b.Height);};
 b.Click+=(s,e)=>Ui.Guard(()=>Navigate(index));links.Add(b);menu.Controls.Add(b);}
 edition.Dock=DockStyle.Bottom;edition.ForeColor=Ui.Muted;edition.Padding=new Padding(10,8,0,0);
 nav.Controls.Add(menu);nav.Controls.Add(edition);
 var body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(24,18,24,18)};
 // The first column takes all spare width for the title. The other three size to the status label
 // and the two buttons.
 var header=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=4};header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
 for(int i=1;i<4;i++)header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
 // The Start service button is shown only when RefreshView sees the service stopped.
 start=Ui.Button("Start service",()=>{Installer.Start();RefreshView(true);},false);pauseAll=Ui.Button("Pause all",ToggleAll,false);
 status.ForeColor=Ui.Deep;
 header.Controls.Add(title,0,0);header.Controls.Add(status,1,0);header.Controls.Add(start,2,0);header.Controls.Add(pauseAll,3,0);
 description.Dock=DockStyle.Top;description.ForeColor=Ui.Muted;description.Padding=new Padding(0,4,0,12);description.AutoSize=false;description.Height=52;description.AutoEllipsis=true;
 ConfigureGrid();
 detail.Dock=DockStyle.Bottom;detail.Height=78;detail.AutoSize=false;detail.AutoEllipsis=true;detail.TextAlign=ContentAlignment.MiddleLeft;
 detail.ForeColor=Ui.Deep;detail.BackColor=Color.White;detail.Padding=new Padding(14,4,14,4);
 // Controls added last dock first, so metrics take the top edge, the toolbar sits below them,
 // detail takes the bottom, and the grid, added first, fills what remains.
 var view=new Panel{Dock=DockStyle.Fill};view.Controls.Add(grid);view.Controls.Add(detail);view.Controls.Add(bar);view.Controls.Add(metrics);content.Controls.Add(view);content.Controls.Add(settings);
 body.Controls.Add(content);body.Controls.Add(description);body.Controls.Add(header);Controls.Add(body);Controls.Add(nav);
 // Row 2 starts at height 0. Navigate gives it a real height only on the dashboard.
 metrics.RowCount=2;metrics.RowStyles.Add(new RowStyle(SizeType.Percent,100));metrics.RowStyles.Add(new RowStyle(SizeType.Absolute,0));
 // Builds eight cards: i%4 picks the column and i/4 the row. Inside each card, value is added
 // first and name second, which Card relies on as Controls[0] and Controls[1].
 for(int i=0;i<8;i++){if(i<4)metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
 var card=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,0,i%4==3?0:10,10),BackColor=Color.White,Padding=new Padding(14,10,4,5)};
 var value=Ui.Label("",Metric);value.Dock=DockStyle.Fill;value.AutoSize=false;value.AutoEllipsis=true;value.ForeColor=Ui.Deep;
 var name=Ui.Label("",null);name.Dock=DockStyle.Top;name.ForeColor=Ui.Muted;card.Controls.Add(value);card.Controls.Add(name);metrics.Controls.Add(card,i%4,i/4);}
 // Every filter change re-renders the rows immediately. RenderRows returns early on pages without
 // a history grid.
 kind.Items.AddRange(new object[]{"All events","Runs","Audit"});kind.SelectedIndex=0;search.TextChanged+=(s,e)=>RenderRows();
 kind.SelectedIndexChanged+=(s,e)=>RenderRows();from.ValueChanged+=(s,e)=>RenderRows();until.ValueChanged+=(s,e)=>RenderRows();
 // Buttons are registered here but not placed. Tools moves the ones each page needs into the
 // toolbar.
 Command("Add backup",()=>Edit(null),true);Command("Edit",()=>Edit(Selected()));Command("Remove",Remove);Command("Preview now",()=>Queue(true));
 Command("Run now",()=>Queue(false));Command("Pause",TogglePause);Command("Folder permissions",GrantAccess);
 Command("View details",ShowDetails);Command("Export CSV",Export);Command("Email reports",OpenReports);Command("Protected locations",Protected);
 // Tick exceptions are caught and shown in the status label, so a failed refresh does not raise an
 // error on every tick.
 Shown+=(s,e)=>{Ui.Guard(()=>Navigate(0));timer.Start();LaunchTools();};timer.Tick+=(s,e)=>{try{RefreshView(false);}catch(Exception x){status.Text=x.GetBaseException().Message;}};
 // Command buttons and filter controls are detached from the form whenever their page is not
 // shown, so they are disposed explicitly here.
 FormClosed+=(s,e)=>{timer.Dispose();foreach(var b in commands.Values)b.Dispose();search.Dispose();kind.Dispose();from.Dispose();until.Dispose();};
 }
 void ConfigureGrid(){
  grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.MultiSelect=false;grid.RowHeadersVisible=false;grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=grid.AllowUserToResizeRows=false;
  grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;grid.GridColor=Ui.Line;
  grid.RowTemplate.Height=45;grid.ColumnHeadersHeight=44;grid.EnableHeadersVisualStyles=false;
  grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;grid.ColumnHeadersDefaultCellStyle.BackColor=grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=Ui.Tint;grid.ColumnHeadersDefaultCellStyle.ForeColor=Ui.Ink;
  grid.ColumnHeadersDefaultCellStyle.Font=Ui.Bold;grid.DefaultCellStyle.ForeColor=Ui.Ink;grid.DefaultCellStyle.SelectionForeColor=Ui.Deep;
  grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(239,226,249);
  grid.ColumnHeadersDefaultCellStyle.Padding=grid.DefaultCellStyle.Padding=new Padding(8,0,3,0);
  // When the grid has no rows, a page-specific hint is painted in its place.
  grid.Paint+=(s,a)=>{if(grid.Rows.Count>0)return;
   string text=page==4||page==5?"No matching records":page==6?"No location alerts":"Choose Add backup to configure your first location.";
   // The hint is centred vertically but never above 10 pixels below the column headers.
   TextRenderer.DrawText(a.Graphics,text,Ui.Bold,new Rectangle(5,Math.Max(grid.ColumnHeadersHeight+10,grid.Height/2-20),grid.Width-10,40),Ui.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);};
  // A negative RowIndex means the header was double-clicked. Entry rows open the editor and
  // history rows open the details viewer.
  grid.SelectionChanged+=(s,e)=>{if(!rebuilding)Details();};grid.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)Ui.Guard(()=>{if(Selected()!=null)Edit(Selected());else ShowDetails();});};
  // SuppressKeyPress stops the grid's default move to the next row, so Enter opens the details of
  // the current row.
  grid.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;Ui.Guard(ShowDetails);}};}
 /// <summary>
 /// name is both the button text and the dictionary key. Registering the same name twice throws
 /// from Dictionary.Add.
 /// </summary>
 void Command(string name,Action action,bool primary=false){var b=Ui.Button(name,action,primary);b.Margin=new Padding(0,0,6,6);commands.Add(name,b);}
 /// <summary>
 /// A control has only one parent, so adding a shared button here removes it from wherever it was.
 /// </summary>
 void Tools(params string[] names){foreach(var n in names)bar.Controls.Add(commands[n]);}
 /// <summary>
 /// Splits names on '|' and pairs each with widths by position, so widths needs at least as many
 /// entries as names. Minimum width scales with font height over 19: width 130 stays 130 at height
 /// 19 and becomes about 164 at height 24.
 /// </summary>
 void Columns(string names,params int[] widths){int a=0;foreach(string n in names.Split('|')){int column=grid.Columns.Add("c"+a,n);var extent=grid.Columns[column];extent.MinimumWidth=(int)(widths[a]*Ui.Regular.Height/19f);extent.AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;extent.FillWeight=widths[a++];extent.SortMode=DataGridViewColumnSortMode.Automatic;}}
 /// <summary>
 /// Highlights the chosen link, rebuilds the page's columns, toolbar and description, then forces a
 /// full refresh.
 /// </summary>
 void Navigate(int index){page=index;title.Text=Pages[page];for(int i=0;i<links.Count;i++){links[i].BackColor=i==page?Ui.Tint:Color.White;links[i].ForeColor=i==page?Ui.Deep:Ui.Ink;links[i].Font=i==page?Ui.Bold:Ui.Regular;}
  // Toolbar labels are created fresh on each visit, so they are disposed. Command buttons and
  // filters are only removed, for reuse.
  rebuilding=true;try{grid.Rows.Clear();grid.Columns.Clear();foreach(var b in bar.Controls.OfType<Label>().ToArray())b.Dispose();bar.Controls.Clear();
   metrics.Visible=page==0||page==5;
   {int slot=Ui.Regular.Height*5;metrics.Height=page==0?slot*2:slot;metrics.RowStyles[1].Height=page==0?slot:0;for(int i=4;i<8;i++)metrics.Controls[i].Visible=page==0;settings.Visible=page>=7;grid.Parent.Visible=page<7;
   switch(page){case 0:description.Text="Newest matching files indicate freshness only. Verify recovery separately.\n* Month-to-date totals use UTC and the retained history of up to 500 events.";
     Tools("Add backup","Preview now","Run now","Edit","Pause","View details");Columns("Location|Mode|Status|Newest file (UTC)|Next run (UTC)|Last result",130,90,105,150,150,205);break;
    case 1:description.Text="Manage the folders Retain scans. Preview now estimates recoverable space without deleting files.";
     Tools("Add backup","Edit","Preview now","Run now","Pause","Folder permissions","Remove");Columns("Location|Protocol|Folder or prefix|Mode|Last run (UTC)|Deleted|Account",140,90,210,110,159,80,130);break;
    case 2:description.Text="Each location has its own policy. Double-click a row to adjust age, file filters, generations and safeguards.";
     Tools("Add backup","Edit","Preview now","Protected locations");Columns("Location|Age|Include|Exclude|Keep newest|Delete limit|GFS|Stale hold",140,85,105,105,110,110,95,106);break;
    case 3:description.Text="Set a schedule for each location. Next runs are shown in UTC. Paused locations can still be previewed manually.";
     Tools("Add backup","Edit","Pause");Columns("Location|Schedule|Time zone|Next run (UTC)|Missed runs|Mode",145,190,115,164,145,100);break;
    // Pages 4 and 5 share the search and date filters. The event-type box appears only on Job
    // history, because Reports always show runs.
    case 4:case 5:description.Text=page==4?"Search run results and configuration changes. Open an event for file details. Dates use UTC.":"Totals cover the filtered run history below. Deleted bytes reflect file sizes. Actual storage savings can differ.";
     bar.Controls.Add(Ui.Label("Search",null));bar.Controls.Add(search);if(page==4)bar.Controls.Add(kind);bar.Controls.Add(Ui.Label("From",null));bar.Controls.Add(from);bar.Controls.Add(Ui.Label("Through",null));bar.Controls.Add(until);
     Tools("View details","Export CSV");if(page==5)Tools("Email reports");
     if(page==4)Columns("Time (UTC)|Type|Location|Action|Status|Actor|Result",164,78,132,150,105,130,220);else Columns("Time (UTC)|Location|Status|Scanned|Eligible|Deleted|Deleted size|Duration",164,142,104,90,82,85,111,105);break;
    case 6:description.Text="Locations with warnings or failures from their latest run. Review each result and run another preview after resolving the issue.";
     Tools("Edit","Preview now","View details","Email reports");Columns("Location|Status|Last run (UTC)|Reason",150,118,165,250);break;
    // rebuilding is cleared in finally even if a branch throws. The forced RefreshView then
    // reloads data and fills the new columns.
    default:BuildSettings();break;}}}finally{rebuilding=false;}RefreshView(true);}
 /// <summary>
 /// Reloads the Store only when something may have changed, then updates the header, edition label
 /// and rows.
 /// </summary>
 void RefreshView(bool force){var current=Installer.Status();var when=DateTime.UtcNow;var state=File.GetLastWriteTimeUtc(Path.Combine(store.Root,"workspace.xml"));
  // Returns early only if all hold: not forced, data already loaded, the workspace file's write
  // time unchanged, service state and edition unchanged, and under 30 seconds since the last
  // reload.
  if(!force && data!=null && loaded==state && service==current && professional==Licence.Current(data).Pro && (when-lastRefresh).TotalSeconds<30)return;
  data=store.Read();history=store.History();service=current;professional=Licence.Current(data).Pro;
  edition.Text=(professional?"Professional":"Free")+"   ·   v"+typeof(Manager).Assembly.GetName().Version.ToString(3);
  status.Text=service==null?"Service not installed":"Service   "+service;status.ForeColor=service==ServiceControllerStatus.Running?Ui.Deep:Color.Firebrick;
  // The Start button stays hidden when the service is missing (null), because only the Stopped
  // state shows it.
  start.Visible=service==ServiceControllerStatus.Stopped;pauseAll.Text=data.Paused?"Resume all":"Pause all";if(data.Paused)status.Text+="   ·   All paused";
  RenderRows();
  // Recorded after RenderRows, so a render that throws leaves the old values and the next tick
  // reloads again.
  loaded=state;lastRefresh=when;
 }
 /// <summary>
 /// Adding a second entry without the professional edition opens licensing instead. Editing
 /// existing entries is always allowed. The starting section passed is 1 from policies, 3 from
 /// schedules and 0 otherwise.
 /// </summary>
 void Edit(Entry entry){if(entry==null && data.Entries.Count>0 && !Licence.Current(data).Pro){OpenLicensing();return;}
  using(var d=new EntryDialog(store,entry,data.Global,page==2?1:page==3?3:0,false))if(d.ShowDialog(this)==DialogResult.OK)RefreshView(true);}
 /// <summary>
 /// Confirmation is asked only when resuming a location that deletes files. Pausing, or resuming a
 /// preview-only location, happens at once.
 /// </summary>
 void TogglePause(){var e=Selected();if(e==null)return;if(e.Paused && e.Live && !Ui.Confirm(this,"Resume this location?","Scheduled deletion may resume, including overdue runs.","Resume"))return;store.SetPaused(e,!e.Paused);RefreshView(true);}
 /// <summary>
 /// Flips the global pause after confirmation. The wording differs by direction because resuming
 /// can release overdue runs.
 /// </summary>
 void ToggleAll(){if(data==null)return;if(!Ui.Confirm(this,data.Paused?"Resume all locations?":"Pause all locations?",data.Paused?"Scheduled deletion may resume, including overdue runs. Individually paused locations stay paused.":"New scheduled jobs and manual deletions will pause. Active jobs may finish. Manual previews remain available.",data.Paused?"Resume all":"Pause all"))return;store.SetPaused(!data.Paused);RefreshView(true);}
 /// <summary>
 /// Offers to grant the service account access to a local folder. The explanation differs for
 /// deleting and preview-only locations.
 /// </summary>
 void GrantAccess(){var e=Selected();if(e==null)return;string message="Scheduled runs and previews use the Retain Windows service, which has its own account. Use this if the service cannot access your local folder.\n\n"+e.Folder+"\n\n"+(e.Live?"This allows the service to list the folder, inspect its direct files and delete files eligible for retention.":"This allows the service to list the folder and read the timestamps of its direct files.");
 message+=" Subfolders are skipped. For folders inside a user profile, the service also receives permission to traverse the parent folders.";
 if(!Ui.Confirm(this,"Allow service access?",message,"Grant access"))return;
 // Re-reads the entry under its lease. If its Version differs from the selected snapshot, or it no
 // longer uses the service identity, it throws instead of granting access based on stale settings.
 using(var l=store.Lease(e.Id,250)){var current=store.Read();var live=Store.Find(current,e.Id);if(live.Version!=e.Version || !FolderAccess.UsesServiceIdentity(live,current.Global))throw new InvalidOperationException("The entry or its credential changed. Refresh and try again.");FolderAccess.Grant(live);store.Audit("Folder permissions granted",live.Folder);}
 // A preview is queued only when the service is running, so the new access is exercised right
 // away.
 if(Installer.Status()==ServiceControllerStatus.Running)store.Queue(e,true);RefreshView(true);}
 /// <summary>
 /// Only the configuration entry is deleted, after confirmation.
 /// </summary>
 void Remove(){var e=Selected();if(e==null)return;if(Ui.Confirm(this,"Remove this backup entry?",e.Name+" will no longer run. All backup files will be kept.","Remove entry"))
 {store.Delete(e);RefreshView(true);} }
 /// <summary>
 /// Refuses both previews and deletion runs unless the service is running. Only deletion runs need
 /// the extra confirmation.
 /// </summary>
 void Queue(bool previewOnly){var e=Selected();if(e==null)return;if(Installer.Status()!=ServiceControllerStatus.Running)throw new Exception("Start the Windows service before requesting a run.");
  if(!previewOnly && !Ui.Confirm(this,"Delete expired files now?",e.Folder+"\n\nRetain will rescan this location and permanently delete matching files older than "+e.Days+" days, subject to the saved safeguards. The result can differ from a previous preview. Subfolders are skipped.","Delete files"))return;
  store.Queue(e,previewOnly);RefreshView(true);}
 void Global(){using(var d=new CredentialDialog(store,data))if(d.ShowDialog(this)==DialogResult.OK)RefreshView(true);}
 /// <summary>
 /// UseShellExecute hands the address to the shell, which opens the default browser.
 /// </summary>
 void OpenSite(string path){Process.Start(new ProcessStartInfo(Website+path){UseShellExecute=true});}
 /// <summary>
 /// Shows text in a modal read-only viewer. Line endings are first folded to "\n" and then expanded
 /// to "\r\n", so mixed input becomes uniform CRLF without doubled returns. MaxLength 0 removes the
 /// length limit.
 /// </summary>
 void ReadText(string caption,string text){using(var d=new Form{Text=caption,Icon=Brand.AppIcon,Font=Ui.Regular,StartPosition=FormStartPosition.CenterParent,Size=new Size(800,600),MinimumSize=new Size(460,310),ShowInTaskbar=false})
 using(var box=new TextBox{ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White,ForeColor=Ui.Ink,BorderStyle=BorderStyle.None,MaxLength=0,Text=(text??"").Replace("\r\n","\n").Replace("\n","\r\n")})
 {var copy=new Panel{Dock=DockStyle.Fill,Padding=new Padding(20),BackColor=Color.White};copy.Controls.Add(box);var close=Ui.Button("Close",d.Close);close.DialogResult=DialogResult.Cancel;d.CancelButton=close;
  // The banner is added last, so it docks first at the top, above the bottom button strip and the
  // filled text area.
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,FlowDirection=FlowDirection.RightToLeft,Height=60,Padding=new Padding(10)};bottom.Controls.Add(close);d.Controls.Add(copy);d.Controls.Add(bottom);d.Controls.Add(Ui.Banner(caption));
  // Moves the caret to the start when shown, so the viewer opens at the top with no text selected.
  d.Shown+=(s,e)=>{box.Select(0,0);box.ScrollToCaret();};d.ShowDialog(this);}}
 /// <summary>
 /// Adds one settings row with an action button and a muted note.
 /// </summary>
 void Setting(string label,string note,Action open)
{var row=new TableLayoutPanel{Dock=DockStyle.Top,ColumnCount=2,Height=68,BackColor=Color.White,Padding=new Padding(12,5,12,5)};
  row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,225));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  var button=Ui.Button(label,open);button.Anchor=AnchorStyles.Left;
  var text=Ui.Label(note,null);text.ForeColor=Ui.Muted;text.Dock=DockStyle.Fill;text.AutoSize=false;text.TextAlign=ContentAlignment.MiddleLeft;text.AutoEllipsis=true;
  // Each new row is brought to the front, so it docks after the earlier ones and rows appear top
  // to bottom in call order.
  row.Controls.Add(button,0,0);row.Controls.Add(text,1,0);settings.Controls.Add(row);row.BringToFront();}

 /// <summary>
 /// Disposes the previous rows, then builds the Settings list for page 7 or the Help list
 /// otherwise.
 /// </summary>
 void BuildSettings(){foreach(var c in settings.Controls.Cast<Control>().ToArray())c.Dispose();
  if(page==7){description.Text="Manage this computer's Retain service, shared settings and licence.";
   // Service status and time zone are read at click time, not when the page was built.
   Setting("General","Windows service status, local time zone and schedule defaults.",()=>ReadText("General","Windows service    "+(Installer.Status().HasValue?Installer.Status().ToString():"Not installed")+"\nLocal time zone    "+TimeZoneInfo.Local.DisplayName+"\n\nNew locations default to a daily preview at 02:00 UTC. Change timing under Schedules and enable deletion in Retention policies. Pause all suspends new jobs except manual previews."));
   Setting("Credentials","Default account for locations that inherit credentials.",Global);
   Setting("Email reports","SMTP settings, scheduled notifications and test delivery.",OpenReports);Setting("Protected locations","Block specific folders and storage prefixes across all policies.",Protected);Setting("Security","How Retain handles credentials, access and permanent deletion.",()=>ReadText("Security",@"Windows protects saved passwords with machine-scoped DPAPI. Restrict access to the Retain data directory. Local administrators can access this data.

Grant only the folder permissions required. Use dedicated credentials for remote storage and prefer SFTP over unencrypted FTP. For S3, use a dedicated access key limited to your chosen prefix.

Retain rejects storage roots and known Windows system locations. Add your own protected paths in Settings. Include aliases separately. Always check a preview before enabling permanent deletion. Retain cannot verify dependent backup chains or restore deleted files."));
   Setting("Configuration","Locate configuration, history and service logs.",()=>ReadText("Configuration","Data directory\n"+store.Root+@"

workspace.xml    Machine settings, licence and protected credentials
History    Recent run and audit records
service.log    Service diagnostics

Treat these files as sensitive. Avoid sharing credentials, keys or unredacted paths. Manage settings in Retain to avoid conflicting with the service."));
   Setting("Back up policies","Export locations, schedules, safeguards and protected paths without credentials.",()=>Transfer(false));
   Setting("Restore policies","Add paused preview policies. Review credentials before resuming.",()=>Transfer(true));
   Setting("Deactivate licence","Release this computer before activating your key elsewhere.",ReleaseKey);
   Setting("Licensing","View your edition, activate Professional or validate an existing licence.",OpenLicensing);return;}
  description.Text="Read the included guide offline or visit Dradetec for documentation and releases.";
  Setting("Setup wizard","Configure a first location and run a safe preview.",Wizard);Setting("Export diagnostics","Save a redacted system and event summary for support.",Diagnostics);
  // Reads the guide from an embedded resource. A missing resource throws instead of showing an
  // empty viewer.
  Setting("Quick start","Open the guide included with this installed version.",()=>{using(var s=typeof(Manager).Assembly.GetManifestResourceStream("Dradetec.QuickStart.txt")){if(s==null)throw new InvalidOperationException("This build does not include the quick start guide.");using(var reader=new StreamReader(s))ReadText("Quick start",reader.ReadToEnd());}});
  Setting("Documentation","Open the online documentation centre (private preview).",()=>OpenSite("docs.html"));
  Setting("Check for updates","Checks the Dradetec version service on launch and daily while open. No automatic installation.",()=>CheckVersion(true));
  Setting("Contact support","Find the support address and prepare an email.",()=>ShowInfo(true));
  Setting("About Retain","Installed version and publisher.",()=>ShowInfo(false));
 }
 /// <summary>
 /// The support flag selects what the product-information dialog shows.
 /// </summary>
 void ShowInfo(bool support){using(var d=new ProductInfoDialog(support))d.ShowDialog(this);}
 /// <summary>
 /// Refreshes after the dialog closes, whatever its result, since the dialog writes to the store
 /// itself.
 /// </summary>
 void OpenReports(){using(var d=new MailReportDialog(store))d.ShowDialog(this);RefreshView(true);}
 void OpenLicensing(){using(var d=new LicensingDialog(store))d.ShowDialog(this);RefreshView(true);}
 void Protected(){using(var d=new ProtectedDialog(store))d.ShowDialog(this);RefreshView(true);}
 /// <summary>
 /// The Tag of the first selected row, or null when nothing is selected. With MultiSelect off there
 /// is at most one row.
 /// </summary>
 object Selection{get{return grid.SelectedRows.Count==0?null:grid.SelectedRows[0].Tag;}}
 Entry Selected(){return Selection as Entry;}
 /// <summary>
 /// Divides by 1024 until below 1024 or the last unit is reached. 1536 gives "1.5 KiB", 1048576
 /// gives "1 MiB". Negative sizes show a dash.
 /// </summary>
 static string SizeText(long bytes){if(bytes<0)return"—";string[]unit={"B","KiB","MiB","GiB","TiB","PiB","EiB"};double value=bytes;int index=0;
  while(value>=1024&&index<unit.Length-1){value/=1024;index++;}return value.ToString("0.##")+" "+unit[index];}
 /// <summary>
 /// Zero means the limit is off. Other values use group separators, e.g. 1000 becomes "1,000" in
 /// English cultures.
 /// </summary>
 static string Limit(int n){return n==0?"Off":n.ToString("N0");}
 /// <summary>
 /// For weekly schedules, bit i of Weekdays is DayOfWeek i, with Sunday as 0. Weekdays 34 sets bits
 /// 1 and 5 and gives "Mon, Fri at " plus the time. Monthly ones read "Monthly on day 15 at ...".
 /// </summary>
 static string Schedule(Entry e){if(e.Frequency=="Manual")return"Manual only";string text=e.Frequency;if(e.Frequency=="Weekly")text=String.Join(", ",Enumerable.Range(0,7).Where(i=>(e.Weekdays&(1<<i))!=0).Select(i=>((DayOfWeek)i).ToString().Substring(0,3)));if(e.Frequency=="Monthly")text+=" on day "+e.MonthDay;return text+" at "+e.Time;}
 bool Allowed(Entry e){return Licence.Current(data).Allows(data,e);}
 /// <summary>
 /// Precedence: licence hold first, then a global or own pause, then Delete for live entries, else
 /// Preview.
 /// </summary>
 string Mode(Entry e){if(!Allowed(e))return"Licence hold";return data.Paused||e.Paused?"Paused":e.Live?"Delete":"Preview";}
 /// <summary>
 /// Precedence: running, queued, failed, warning, then the Mode text for held or paused entries,
 /// and finally "No scan" if never run.
 /// </summary>
 string Health(Entry e){if(e.Running)return"Running";if(e.Pending!="")return"Queued";if(e.Failed)return"Failed";if(e.Alert)return"Warning";if(data.Paused||e.Paused||!Allowed(e))return Mode(e);return e.LastRun==0?"No scan":"Completed";}
 /// <summary>
 /// Held or paused entries show their mode instead of a time. A null next run means the schedule is
 /// manual.
 /// </summary>
 string Next(Entry e){if(data.Paused||e.Paused||!Allowed(e))return Mode(e);var next=e.NextRun(DateTime.UtcNow);return next==null?"Manual only":Ui.Time(next.Value.Ticks);}
 /// <summary>
 /// Relies on each card holding its value label at index 0 and its name label at index 1.
 /// </summary>
 void Card(int i,string label,string value){var panel=metrics.Controls[i];panel.Controls[0].Text=value;panel.Controls[1].Text=label;}
 /// <summary>
 /// Stores the source object in Tag for Selection. Failed entries get a red first cell and warned
 /// entries an amber one.
 /// </summary>
 void Add(object item,params object[] cells){var row=grid.Rows[grid.Rows.Add(cells)];row.Tag=item;var e=item as Entry;if(e!=null&&(e.Failed||e.Alert))row.Cells[0].Style.ForeColor=e.Failed?Color.Firebrick:Color.FromArgb(151,83,0);}
 /// <summary>
 /// Gives rows a key that survives a rebuild. Entries use their id, and history items join time,
 /// entry id and action.
 /// </summary>
 static string Identity(object item){var e=item as Entry;if(e!=null)return e.Id;var h=item as HistoryItem;return h==null?null:h.Time+"|"+h.EntryId+"|"+h.Action;}
 /// <summary>
 /// Clears and refills the grid for the current page while keeping the selection and scroll
 /// position.
 /// </summary>
 void RenderRows(){if(rebuilding || data==null || page<0 || page>=7)return;
  // Selection and scroll are captured before the grid is cleared, because both are lost by
  // Rows.Clear.
  var selected=Identity(Selection);int scroll=grid.FirstDisplayedScrollingRowIndex;rebuilding=true;grid.SuspendLayout();
  try{grid.Rows.Clear();var entries=data.Entries;
   if(page==0){Card(0,"Locations",entries.Count.ToString());Card(1,"Need attention",entries.Count(e=>e.Failed||e.Alert).ToString());Card(2,"Latest scanned size",SizeText(entries.Sum(e=>e.TotalBytes)));Card(3,"Eligible at last scans",entries.Sum(e=>e.Eligible).ToString("N0"));
    // month is midnight on the first day of the current UTC month, in ticks. Only Run events at or
    // after it count toward the starred totals.
    var now=DateTime.UtcNow;var month=new DateTime(now.Year,now.Month,1).Ticks;var runs=history.Where(h=>h.Kind=="Run"&&h.Time>=month).ToList();
    Card(4,"Deleted this month*",runs.Sum(h=>h.Deleted).ToString("N0"));Card(5,"Deleted size this month*",SizeText(runs.Sum(h=>h.DeletedBytes)));
    // Takes the first successful run in the order History returns. With none, 0 is passed to
    // Ui.Time.
    Card(6,"Last success (UTC)",Ui.Time(history.Where(h=>h.Kind=="Run"&&h.Status=="Success").Select(h=>h.Time).FirstOrDefault()));
    // Min over nullable dates skips nulls. It yields null when no entry qualifies or none has a
    // next run, which shows a dash. Only the global pause is tested here.
    Card(7,"Next run (UTC)",entries.Where(e=>!data.Paused&&Allowed(e)).Select(e=>e.NextRun(now)).Min() is DateTime soon?Ui.Time(soon.Ticks):"—");}
   if(page==4||page==5)RenderHistory();
   else foreach(var e in entries){switch(page){case 0:Add(e,e.Name,Mode(e),Health(e),Ui.Time(e.Latest),Next(e),e.Message);break;
     case 1:Add(e,e.Name,e.Protocol,e.Folder,Mode(e),Ui.Time(e.LastRun),e.Deleted,e.Override==null?"Inherited":e.Protocol=="S3"?"Custom access key":e.Override.Account);break;
     case 2:Add(e,e.Name,e.Days+" d",e.Include,e.Exclude,Limit(e.Minimum),Limit(e.MaxDelete),e.Gfs?"Enabled":"Off",e.StaleDays==0?"Off":e.StaleDays+" d");break;
     case 3:Add(e,e.Name,Schedule(e),e.Frequency=="Manual"?"-":(e.LocalTime?"Local":"UTC"),Next(e),e.Frequency=="Manual"?"-":(e.CatchUp?"Catch up once":"Skip"),Mode(e));break;
     // The Alerts page lists only failed or warned entries.
     case 6:if(e.Failed||e.Alert)Add(e,e.Name,Health(e),Ui.Time(e.LastRun),e.Message);break;}}
   // Setting CurrentCell reselects the row whose identity matches the saved one. If none matches,
   // the grid's default selection remains.
   foreach(DataGridViewRow row in grid.Rows)if(Identity(row.Tag)==selected){grid.CurrentCell=row.Cells[0];break;}
   // Scroll is restored only while the old index is still within the new row count.
   if(scroll>=0&&scroll<grid.Rows.Count)grid.FirstDisplayedScrollingRowIndex=scroll;}
  finally{grid.ResumeLayout();rebuilding=false;}Details();grid.Invalidate();}
 /// <summary>
 /// Filters history by page, event type, date range and search text, then adds rows and, on
 /// Reports, totals.
 /// </summary>
 void RenderHistory(){string query=search.Text.Trim();
  // Reports always keep only runs. Job history keeps all kinds for index 0, Run for 1 and Audit
  // for 2.
  var rows=history.Where(h=>{if(!(page==5?h.Kind=="Run":kind.SelectedIndex==0||h.Kind==(kind.SelectedIndex==1?"Run":"Audit")))return false;
   // From is inclusive from midnight of its date. Through is exclusive at midnight of the
   // following day, so the whole through date is included.
   if(from.Checked&&h.Time<from.Value.Date.Ticks)return false;if(until.Checked&&h.Time>=until.Value.Date.AddDays(1).Ticks)return false;if(query.Length==0)return true;
   // Search is a case-insensitive substring match over six text fields. Null fields never match.
   return new[]{h.Name,h.Action,h.Actor,h.Status,h.Message,h.Details}.Any(v=>v!=null&&v.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0);}).ToList();
  foreach(var h in rows)
   if(page==4)Add(h,Ui.Time(h.Time),h.Kind,h.Name,h.Action,h.Status,h.Actor,h.Message);
   else Add(h,Ui.Time(h.Time),h.Name,h.Status,h.Scanned,h.Eligible,h.Deleted,SizeText(h.DeletedBytes),h.DurationMs+" ms");
  // Report cards reuse slots 0 to 3 and total only the filtered rows.
  if(page==5){Card(0,"Runs",rows.Count.ToString("N0"));Card(1,"Warnings or failures",rows.Count(h=>h.Status=="Failed"||h.Status=="Warning").ToString("N0"));
   Card(2,"Files deleted",rows.Sum(h=>h.Deleted).ToString("N0"));Card(3,"Deleted size",SizeText(rows.Sum(h=>h.DeletedBytes)));}}
 /// <summary>
 /// Sets each command's enabled state and the bottom summary from the current selection.
 /// </summary>
 void Details(){var entry=Selected();var run=Selection as HistoryItem;bool ready=entry!=null&&!entry.Running;bool runnable=ready&&Allowed(entry);
  commands["Edit"].Enabled=commands["Remove"].Enabled=commands["Pause"].Enabled=ready;commands["Pause"].Text=entry!=null&&entry.Paused?"Resume":"Pause";
  // Run now also needs a live entry with no global or own pause. Previews stay allowed while
  // paused. Folder permissions is shown only for entries using the service identity.
  commands["Preview now"].Enabled=runnable;commands["Run now"].Enabled=runnable&&entry.Live&&!data.Paused&&!entry.Paused;commands["Folder permissions"].Visible=entry!=null&&FolderAccess.UsesServiceIdentity(entry,data.Global);commands["Folder permissions"].Enabled=runnable;
  commands["View details"].Enabled=Selection!=null;commands["Export CSV"].Enabled=grid.Rows.Count>0;
  // A negative PreviewBytes means there is no estimate, so the recovery part is left out.
  if(entry!=null)detail.Text=entry.Name+"   ·   "+Mode(entry)+"   ·   "+entry.Message+"\nLast run (UTC)   "+Ui.Time(entry.LastRun)+"     ·     Eligible   "+entry.Eligible+(entry.PreviewBytes>=0?"     ·     Estimated recovery   "+SizeText(entry.PreviewBytes):"");
  else if(run!=null)detail.Text=run.Message+"\n"+run.Actor+"   ·   "+run.Action+(run.PreviewBytes>=0?"   ·   Estimated recovery   "+SizeText(run.PreviewBytes):"");
  else detail.Text=page==4||page==5?"Select an event to inspect it.":page==6?"Email reports can notify you about scheduled warnings and failures.":"Select a location for details.";
 }
 /// <summary>
 /// Formats one event for the viewer. Run events add timing and counts, and the recovery estimate
 /// appears only when PreviewBytes is not negative.
 /// </summary>
 static string EventText(HistoryItem h){return Ui.Time(h.Time)+" UTC    "+h.Status+"\r\n"+h.Action+"    "+h.Name+"\r\nActor    "+h.Actor+
  "\r\n\r\n"+h.Message+(h.Kind=="Run"?"\r\n\r\nDuration    "+h.DurationMs+" ms\r\nScanned    "+h.Scanned+"\r\nEligible    "+h.Eligible+"\r\nDeleted    "+h.Deleted+" ("+SizeText(h.DeletedBytes)+")"+(h.PreviewBytes>=0?"\r\nEstimated recovery    "+SizeText(h.PreviewBytes):""):"")+"\r\n\r\n"+h.Details;}
 /// <summary>
 /// History rows open their event text. Entry rows open a location summary plus the entry's first
 /// Run event in history order.
 /// </summary>
 void ShowDetails()
{ var run=Selection as HistoryItem;if(run!=null){ReadText("Event details",EventText(run));return;}
  var e=Selected();if(e!=null){var latest=history.FirstOrDefault(h=>h.EntryId==e.Id&&h.Kind=="Run");
   ReadText("Location details",e.Name+"\n"+e.Folder+"\n\nMode    "+Mode(e)+"\nSchedule    "+Schedule(e)+(e.Frequency=="Manual"?"":e.LocalTime?" local":" UTC")+"\nNext run (UTC)    "+Next(e)+"\nNewest file (UTC)    "+Ui.Time(e.Latest)+"\nLatest scanned size    "+SizeText(e.TotalBytes)+"\n\nCurrent status    "+e.Message+(latest==null?"":"\n\nLatest recorded run\n"+EventText(latest)));}}
 /// <summary>
 /// Formats with the invariant culture. Text whose first non-space character is =, +, - or @ gets a
 /// leading apostrophe so spreadsheets keep it as text. Quotes are doubled and the field is always
 /// quoted: say "hi" becomes "say ""hi""".
 /// </summary>
 static string Csv(object value){var text=Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture)??"";var trimmed=text.TrimStart();if(trimmed.Length>0&&"=+-@".IndexOf(trimmed[0])>=0)text="'"+text;return"\""+text.Replace("\"","\"\"")+"\"";}
 /// <summary>
 /// Writes the rows currently shown, after filtering. The button is placed only on history pages,
 /// so every Tag is a HistoryItem. The UTF-8 encoder writes a byte-order mark.
 /// </summary>
 void Export(){using(var d=new SaveFileDialog{Filter="CSV files (*.csv)|*.csv",FileName="Retain-"+DateTime.UtcNow.ToString("yyyy-MM-dd")+".csv"})if(d.ShowDialog(this)==DialogResult.OK)
 using(var w=new StreamWriter(d.FileName,false,new System.Text.UTF8Encoding(true))){w.WriteLine("UTC,Type,Location,Location ID,Action,Actor,Status,Duration ms,Scanned,Eligible,Deleted,Deleted bytes,Estimated preview bytes,Message,Details");
  // Ticks are written as UTC round-trip ISO 8601. A negative preview estimate becomes an empty
  // field.
  foreach(DataGridViewRow row in grid.Rows){var h=(HistoryItem)row.Tag;w.WriteLine(String.Join(",",new object[]{new DateTime(h.Time,DateTimeKind.Utc).ToString("o"),h.Kind,h.Name,h.EntryId,h.Action,h.Actor,h.Status,h.DurationMs,h.Scanned,h.Eligible,h.Deleted,h.DeletedBytes,h.PreviewBytes<0?"":h.PreviewBytes.ToString(),h.Message,h.Details}.Select(Csv)));}}}
}}
