/*
 * Lists snapshot hits already held in memory, previews one selected hit and opens or restores hits
 * without reading the original medium. Each grid row's Tag carries its Hit, which the selection,
 * double-click, preview and restore handlers cast back. Row selection drives the preview pane,
 * while double-click and the preview's open request both call Edit. The working flag and the
 * cancel source are shared by Save, the stop button and form closing, so while a restore runs Edit
 * and Save return at once and closing is refused.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace RecoverDesk {
public sealed class RamBrowser:Form{
 /// <summary>
 /// verify is passed to each Engine.Restore call and adds the SHA-256 note to the status text; the
 /// partial checkbox value is also passed to each restore.
 /// </summary>
 readonly Source source; readonly bool verify; readonly DataGridView grid=new DataGridView(); readonly QuickPreview quick=new QuickPreview(); readonly Label status=new Label(); readonly CheckBox partial=new CheckBox{Text="Povolit částečné soubory",AutoSize=true,Padding=new Padding(4,10,0,0)};
 /// <summary>
 /// cancel is non-null only during a Save run, which creates it and disposes it in finally.
 /// </summary>
 CancellationTokenSource cancel; bool working;
 public RamBrowser(Source source,Hit[] snapshots,bool verify){this.source=source;this.verify=verify;Text="Soubory uchované v RAM – bez čtení původního disku";Theme.Apply(this);Theme.Grid(grid);Width=1050;Height=720;SplitContainer split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1000,600),SplitterDistance=620};
  grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=true;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
  // A hit without a name shows the placeholder text instead of an empty cell.
  foreach(string c in new[]{"Název","Typ","Bajty"})grid.Columns.Add(c,c);foreach(Hit h in snapshots){int i=grid.Rows.Add(h.Name??"(podle obsahu)",h.Type,h.Length);grid.Rows[i].Tag=h;}
  // The preview needs exactly one selected row; zero or several rows clear it with a prompt.
  grid.SelectionChanged+=(s,e)=>{if(grid.SelectedRows.Count==1)quick.ShowHit(source,(Hit)grid.SelectedRows[0].Tag);else quick.Clear("Vyberte jeden soubor pro náhled.");};grid.CellDoubleClick+=(s,e)=>Edit();quick.OpenRequested+=Edit;
  split.Panel1.Controls.Add(grid);split.Panel2.Controls.Add(quick);Controls.Add(split);FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=85};bottom.Controls.Add(Theme.Button("Editor / HEX",Edit,false));bottom.Controls.Add(Theme.Button("Obnovit vybrané z RAM",()=>Save(),true));bottom.Controls.Add(Theme.Button("Zastavit zápis",()=>{if(cancel!=null)cancel.Cancel();},false));status.AutoSize=true;status.Padding=new Padding(5,12,0,0);bottom.Controls.Add(partial);bottom.Controls.Add(status);Controls.Add(bottom);
  // While a restore runs, closing is refused and cancellation requested, so the user must close
  // again once Save finishes.
  Controls.Add(new Label{Dock=DockStyle.Top,Height=52,Padding=new Padding(12),Text="Tyto celé soubory již byly přečtené do paměti. Náhled a obnova nečtou původní médium. Při ukončení programu se RAM uvolní."});FormClosing+=(s,e)=>{if(working){e.Cancel=true;cancel.Cancel();}};
 }
 /// <summary>
 /// RamLimit is 64 MiB. Above it, PDFs open in PdfPanel and other files in PagedHex, and RamEditor
 /// gets only the smaller files. Nothing opens while a restore is running.
 /// </summary>
 void Edit(){if(working||grid.SelectedRows.Count!=1)return;Hit h=(Hit)grid.SelectedRows[0].Tag;try{if(h.Type=="pdf"&&h.Length>MemoryTools.RamLimit){using(Form f=new Form{Text="PDF z RAM",Width=1000,Height=750}){Theme.Apply(f);PdfPanel p=new PdfPanel();f.Controls.Add(p);p.LoadSource(source,h);f.ShowDialog(this);}}else if(h.Length>MemoryTools.RamLimit){using(PagedHex p=new PagedHex(source,h))p.ShowDialog(this);}else using(RamEditor ed=new RamEditor(source,h))ed.ShowDialog(this);}catch(Exception ex){MessageBox.Show(this,ex.Message,"RAM");}}
 /// <summary>
 /// CheckDestination runs before working is set, so a rejected folder only shows a message. A
 /// failing file is logged and the loop continues, while cancellation is rethrown to end the whole
 /// run. With 5 hits chosen and 1 failing, the status reads "4 / 5", and at most 20 errors are
 /// shown.
 /// </summary>
 async void Save(){if(working||grid.SelectedRows.Count==0)return;Hit[] chosen=grid.SelectedRows.Cast<DataGridViewRow>().Select(row=>(Hit)row.Tag).ToArray();if(chosen.Length==0)return;using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Cíl pro soubory uchované v RAM, mimo původní disk"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{source.CheckDestination(dialog.SelectedPath);working=true;cancel=new CancellationTokenSource();List<string> errors=new List<string>();int done=0;await Task.Run(()=>{foreach(Hit h in chosen){cancel.Token.ThrowIfCancellationRequested();try{Engine.Restore(source,h,dialog.SelectedPath,cancel.Token,partial.Checked,verify);done++;}catch(OperationCanceledException){throw;}catch(Exception ex){errors.Add((h.Name??h.Type)+": "+ex.Message);}}});status.Text="Obnoveno z RAM "+done+" / "+chosen.Length+(verify?" · SHA-256 ověřeno":"");if(errors.Count>0)MessageBox.Show(this,string.Join("\n",errors.Take(20)),"Neobnovené soubory");}catch(OperationCanceledException){status.Text="Zápis z RAM zastaven. Snímky zůstávají v paměti.";}catch(Exception ex){MessageBox.Show(this,ex.Message);}finally{working=false;if(cancel!=null){cancel.Dispose();cancel=null;}}}}
}}
