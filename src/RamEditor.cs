/*
 * Shows one found item, loaded once into a byte array, in five tabs: a hex editor paged in 64 KB
 * blocks, a text editor over the first 4 MB, and image, archive and PDF previews. Edits change
 * only that array. The hex and text boxes hold uncommitted edits, flagged dirty, which ApplyHex or
 * ApplyText write back when the user leaves the tab, turns the hex page, switches encoding,
 * validates or saves. Committing marks the preview tabs stale, so they rebuild from the new bytes
 * when next opened. Save writes the array to a new file the user picks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RecoverDesk {
 // Editace je pouze v paměti. Zdroj se nepřepisuje.
 internal class RamEditor:Form {
  /// <summary>
  /// Any exception from the action is shown in a message box, so commit and load errors raised by
  /// Save, Find and ValidateContent stay inside the click handler.
  /// </summary>
  Button MakeButton(string label,Action action) {
   Button b=new UiButton{Text=label,AutoSize=true,MinimumSize=new Size(0,32),Padding=new Padding(8,2,8,2)};
   b.Click+=(s,e)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Náhled / editor");}};
   return b;
  }
  Source source;Hit hit;byte[] data;RichTextBox hex=new RichTextBox(),text=new RichTextBox();TabControl tabs=new TabControl();NumericUpDown page=new NumericUpDown();ComboBox encodingBox=new ComboBox();Label info=new Label();PictureBox picture=new PictureBox();ListBox zipList=new ListBox();TextBox zipText=new TextBox();
  /// <summary>
  /// loading is raised while code fills a box or sets a control, so the change handlers neither
  /// mark edits nor commit. dirtyHex and dirtyText mean the box holds edits not yet in data.
  /// changed means data differs from what was last saved or loaded, and it drives the close prompt.
  /// The three Loaded flags cache the preview tabs until InvalidateViews clears them.
  /// </summary>
  bool loading,dirtyHex,dirtyText,changed,imageLoaded,zipLoaded,pdfLoaded;int pageIndex;Encoding encoding=new UTF8Encoding(false,true);List<MemoryTools.ZipItem> zipItems;
  PdfPanel pdfPanel=new PdfPanel();System.IO.MemoryStream imageStream;Image image;
  /// <summary>
  /// Index of the tab whose box is committed when the user leaves it or starts an action; it starts
  /// at 0, matching the hex tab shown at construction.
  /// </summary>
  int selectedTab;
  public RamEditor(Source src,Hit found){
   source=src;hit=found;data=MemoryTools.Load(src,found);Text="RAM náhled a editor · "+found.Type.ToUpperInvariant()+" @ "+found.Offset.ToString("X");Width=1100;Height=760;MinimumSize=new Size(850,600);StartPosition=FormStartPosition.CenterParent;
   Theme.Apply(this);
   FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=45,Padding=new Padding(5),WrapContents=false};
   bar.Controls.Add(MakeButton("Uložit kopii…",Save));
   // Page count is the ceiling of length over 65536, at least 1: 200000 bytes give
   // (200000+65535)/65536 = 4 pages, and an empty buffer still gives one.
   bar.Controls.Add(new Label{Text="HEX strana",AutoSize=true,Margin=new Padding(12,7,4,0)});page.Minimum=1;page.Maximum=Math.Max(1,(data.Length+65535)/65536);page.Value=1;page.Width=80;bar.Controls.Add(page);
   encodingBox.DropDownStyle=ComboBoxStyle.DropDownList;encodingBox.Items.AddRange(new object[]{"UTF-8","Windows-1250","UTF-16 LE","UTF-16 BE"});encodingBox.SelectedIndex=0;bar.Controls.Add(encodingBox);
   bar.Controls.Add(MakeButton("Hledat text",Find));
   bar.Controls.Add(MakeButton("Ověřit obraz / archiv",ValidateContent));
   tabs.Dock=DockStyle.Fill;string[] pages={"HEX editor","Textový editor","Obrázek","Archiv / Office","PDF stránky"};foreach(string x in pages)tabs.TabPages.Add(x);
   foreach(RichTextBox r in new[]{hex,text}){r.Dock=DockStyle.Fill;r.Font=new Font("Consolas",10);r.WordWrap=false;r.DetectUrls=false;r.AcceptsTab=true;r.MaxLength=16777216;r.HideSelection=false;}tabs.TabPages[0].Controls.Add(hex);tabs.TabPages[1].Controls.Add(text);
   picture.Dock=DockStyle.Fill;picture.SizeMode=PictureBoxSizeMode.Zoom;tabs.TabPages[2].Controls.Add(picture);
   SplitContainer zipSplit=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(900,600),SplitterDistance=330};zipList.Dock=DockStyle.Fill;zipText.Dock=DockStyle.Fill;zipText.Multiline=true;zipText.ReadOnly=true;zipText.ScrollBars=ScrollBars.Both;zipText.Font=new Font("Consolas",10);zipSplit.Panel1.Controls.Add(zipList);zipSplit.Panel2.Controls.Add(zipText);tabs.TabPages[3].Controls.Add(zipSplit);
   tabs.TabPages[4].Controls.Add(pdfPanel);
   info.Dock=DockStyle.Bottom;info.Height=40;info.Padding=new Padding(8);Controls.Add(tabs);Controls.Add(bar);Controls.Add(info);
   // The first fills run before the change handlers below are attached, so they mark nothing as
   // edited.
   LoadPage();LoadText();UpdateInfo();
   hex.TextChanged+=(s,e)=>{if(!loading){dirtyHex=changed=true;}};
   text.TextChanged+=(s,e)=>{if(!loading){dirtyText=changed=true;}};
   // Edits on the old page are committed while pageIndex still names it. If they cannot be, the
   // spinner goes back to that page under loading, so this handler does not run again.
   page.ValueChanged+=(s,e)=>{if(loading)return;try{ApplyHex();pageIndex=(int)page.Value-1;LoadPage();}catch(Exception ex){loading=true;page.Value=pageIndex+1;loading=false;MessageBox.Show(this,ex.Message,"HEX stránka");}};
   // Text is committed with the old encoding before switching, then redecoded with the new one. On
   // failure the box shows the encoding still in use again, under loading.
   encodingBox.SelectedIndexChanged+=(s,e)=>{if(loading)return;try{ApplyText();encoding=encodingBox.SelectedIndex==1?Encoding.GetEncoding(1250,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback):encodingBox.SelectedIndex==2?new UnicodeEncoding(false,false,true):encodingBox.SelectedIndex==3?new UnicodeEncoding(true,false,true):new UTF8Encoding(false,true);LoadText();}catch(Exception ex){loading=true;encodingBox.SelectedIndex=Array.IndexOf(new[]{65001,1250,1200,1201},encoding.CodePage);loading=false;MessageBox.Show(this,ex.Message,"Kódování");}};
   // The tab being left is committed first, then the target tab is filled; any failure cancels the
   // switch and leaves selectedTab unchanged.
   tabs.Selecting+=(s,e)=>{try{if(selectedTab==0)ApplyHex();if(selectedTab==1)ApplyText();
    if(e.TabPageIndex==0)LoadPage();else if(e.TabPageIndex==1)LoadText();else if(e.TabPageIndex==2)LoadImage();else if(e.TabPageIndex==3)LoadZip();else if(e.TabPageIndex==4)LoadPdf();
    selectedTab=e.TabPageIndex;}catch(Exception ex){e.Cancel=true;MessageBox.Show(this,ex.Message,"Náhled");}};
   // At most 2 MB of the entry is unpacked for display. The header line is added only once Unpack
   // returns without throwing, and NUL characters are shown as middle dots.
   zipList.SelectedIndexChanged+=(s,e)=>{if(zipItems==null||zipList.SelectedIndex<0)return;try{var item=zipItems[zipList.SelectedIndex];byte[] chunk=MemoryTools.Unpack(data,item,2097152);zipText.Text="CRC v pořádku · "+item.Name+"\r\n\r\n"+Encoding.UTF8.GetString(chunk).Replace("\0","·");}catch(Exception ex){zipText.Text=ex.Message;}};
   // Setting SelectedIndex raises Selecting, so the chosen preview loads through the handler
   // above; if loading fails, the form stays on the hex tab.
   Shown+=(s,e)=>{if(new[]{"png","jpg","bmp","gif"}.Contains(hit.Type))tabs.SelectedIndex=2;else if(new[]{"zip","docx","xlsx","pptx"}.Contains(hit.Type))tabs.SelectedIndex=3;else if(hit.Type=="pdf")tabs.SelectedIndex=4;else if(hit.Type=="rtf")tabs.SelectedIndex=1;};
   // Only Save clears changed, so closing after any edit asks for confirmation, even if the edit
   // was typed back by hand.
   FormClosing+=(s,e)=>{if(changed&&MessageBox.Show(this,"Zavřít neuložené změny v RAM? Zdroj zůstává nezměněný.","Editor",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)e.Cancel=true;};
  }
  void UpdateInfo(){info.Text="Zdroj se nemění · "+data.Length+" bajtů · HEX offset stránky 0x"+(pageIndex*65536).ToString("X")+(changed?" · Změněná kopie v RAM":" · Pouze v paměti");}
  void InvalidateViews(){imageLoaded=zipLoaded=pdfLoaded=false;}
  /// <summary>
  /// The parsed page must keep its exact byte count, because it is copied back over the same span.
  /// On the last page of a 200000-byte buffer, off = 3 × 65536 = 196608 and len = 3392.
  /// </summary>
  void ApplyHex(){if(!dirtyHex)return;int off=pageIndex*65536,len=Math.Min(65536,data.Length-off);byte[] pageBytes=MemoryTools.ParseHex(hex.Text);if(pageBytes.Length!=len)throw new IOException("HEX stránka musí zachovat počet bajtů ("+len+"). Měňte dvojice; nevkládejte ani neodstraňujte bajty.");Buffer.BlockCopy(pageBytes,0,data,off,len);dirtyHex=false;InvalidateViews();UpdateInfo();}
  /// <summary>
  /// A committed text edit replaces the whole buffer with the encoded text, so the length can
  /// change. The hex view returns to page 1, and the spinner range is recomputed under loading so
  /// no hex commit runs for the stale page.
  /// </summary>
  void ApplyText(){if(!dirtyText||text.ReadOnly)return;byte[] bytes=encoding.GetBytes(text.Text);if(bytes.Length>4194304)throw new IOException("Textový editor podporuje nejvýše 4 MB.");data=bytes;dirtyText=false;pageIndex=0;loading=true;page.Maximum=Math.Max(1,(data.Length+65535)/65536);page.Value=1;loading=false;InvalidateViews();UpdateInfo();}
  /// <summary>
  /// Max(0, …) keeps the length from going negative when off is at or past the end, as with an
  /// empty buffer. Filling the box discards uncommitted hex edits, which is why the page handler
  /// commits before calling this.
  /// </summary>
  void LoadPage(){loading=true;int off=pageIndex*65536;hex.Text=MemoryTools.Hex(data,off,Math.Max(0,Math.Min(65536,data.Length-off)));dirtyHex=false;loading=false;UpdateInfo();}
  /// <summary>
  /// Only the first 4 MB is decoded; a character cut at that limit is left out. A NUL character,
  /// invalid bytes or a larger buffer all make the text read-only.
  /// </summary>
  void LoadText(){loading=true;try{try{int count=Math.Min(data.Length,4194304);char[] chars=new char[encoding.GetMaxCharCount(count)];string value=new string(chars,0,encoding.GetDecoder().GetChars(data,0,count,chars,0,count==data.Length));bool binary=value.IndexOf('\0')>=0;text.ReadOnly=binary||data.Length>4194304;text.Text=binary?"Binární obsah obsahuje nulové znaky. Pro úpravu použijte HEX editor.":value;if(data.Length>4194304)text.Text="Náhled prvních 4 MB; soubor je pro textovou editaci příliš velký.\r\n"+text.Text;}
  catch(DecoderFallbackException){text.ReadOnly=true;text.Text="Obsah není platný pro zvolené kódování. Zvolte jiné kódování nebo HEX editor.";}}finally{dirtyText=false;loading=false;}}
  /// <summary>
  /// Returns at once while the cached preview is still valid. Types other than the four image types
  /// throw, and the tab switch turns that into a cancelled selection.
  /// </summary>
  void LoadImage(){if(imageLoaded)return;if(!new[]{"png","jpg","gif","bmp"}.Contains(hit.Type))throw new IOException("Vizuální náhled je dostupný pro PNG, JPG, GIF a BMP. Pro ostatní typy použijte text nebo HEX.");
   // The previous image and its stream are disposed first, because a GDI+ image read from a stream
   // keeps using that stream. The new stream wraps data read-only. The 16777216-pixel cap equals
   // 4096 × 4096; a larger image is disposed, and imageLoaded stays false.
   if(image!=null){picture.Image=null;image.Dispose();image=null;}if(imageStream!=null)imageStream.Dispose();imageStream=new MemoryStream(data,false);image=Image.FromStream(imageStream,true,true);if((long)image.Width*image.Height>16777216){image.Dispose();image=null;throw new IOException("Obrázek přesahuje limit 16 milionů pixelů pro náhled.");}picture.Image=image;imageLoaded=true;}
  /// <summary>
  /// Accepts only pdf hits, and loads the panel once for each state of data.
  /// </summary>
  void LoadPdf(){if(pdfLoaded)return;if(hit.Type!="pdf")throw new IOException("Zvolte PDF nález.");pdfPanel.LoadPdf(data);pdfLoaded=true;}
  /// <summary>
  /// Lists the entries that MemoryTools.Zip reports without unpacking any; an entry is unpacked
  /// only when it is selected.
  /// </summary>
  void LoadZip(){if(zipLoaded)return;zipItems=MemoryTools.Zip(data);zipList.Items.Clear();foreach(var item in zipItems)zipList.Items.Add(item);zipText.Text="Vyberte vnitřní soubor. Načtení ověří CRC; limit rozbalené položky 2 MB.\r\nXML dokumentů Office lze číst jako text. Soubor se nikam nerozbaluje.";zipLoaded=true;}
  /// <summary>
  /// For archives, each entry is unpacked in order with an 8 MB cap and the result is discarded.
  /// The running total of declared sizes is checked against MemoryTools.RamLimit before each
  /// unpack. With entries of 3, 6 and 9 MB, and a total under the limit, the third entry fails the
  /// cap and the message reports 2 entries checked.
  /// </summary>
  void ValidateContent(){
   // Commits the visible editor so the check sees the current bytes.
   if(selectedTab==0)ApplyHex();if(selectedTab==1)ApplyText();
   if(new[]{"png","jpg","gif","bmp"}.Contains(hit.Type)){LoadImage();MessageBox.Show(this,"Obrázek lze načíst: "+image.Width+" × "+image.Height+". To nezaručuje úplnost všech obrazových dat.","Ověření");}
   else if(new[]{"zip","docx","xlsx","pptx"}.Contains(hit.Type)){LoadZip();int count=0;long total=0;foreach(var item in zipItems){if(item.Size>8388608||total+(long)item.Size>MemoryTools.RamLimit)throw new IOException("Ověřeno "+count+" položek; další přesahují paměťový limit kontroly.");MemoryTools.Unpack(data,item,8388608);total+=item.Size;count++;}MessageBox.Show(this,"Ověřeno "+count+" ZIP položek včetně CRC.","Ověření");}
   else if(hit.Type=="pdf"){LoadPdf();MessageBox.Show(this,"PDF lze načíst a zobrazit. Pro ověření více stránek použijte detailní režim.","PDF");}
   else MessageBox.Show(this,"Pro tento typ není úplný validátor obsahu. Dostupný je textový a HEX editor.","Ověření");
  }
  /// <summary>
  /// The suggested name is the hit offset as 16 hex digits plus its type, so offset 0x1A00 of a png
  /// gives kopie_0000000000001A00.png. changed is cleared only after SaveCopy returns, so a failed
  /// write keeps the close prompt.
  /// </summary>
  void Save(){if(selectedTab==0)ApplyHex();if(selectedTab==1)ApplyText();using(SaveFileDialog dialog=new SaveFileDialog{FileName="kopie_"+hit.Offset.ToString("X16")+"."+hit.Type,OverwritePrompt=true}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;MemoryTools.SaveCopy(source,dialog.FileName,data);changed=false;UpdateInfo();MessageBox.Show(this,"Kopie byla uložena. Zdroj se nezměnil.","Editor");}}
  /// <summary>
  /// Searches the text box on the text tab and the hex box otherwise, which holds only the current
  /// page. The search starts at the end of the current selection and wraps once to the start,
  /// ignoring case under the current culture.
  /// </summary>
  void Find(){RichTextBox target=selectedTab==1?text:hex;using(Form form=new Form{Text="Hledat",Width=420,Height=140,StartPosition=FormStartPosition.CenterParent}){Theme.Apply(form);TextBox tb=new TextBox{Left=10,Top=10,Width=380};Button ok=new Button{Text="Najít",Left=290,Top=45,DialogResult=DialogResult.OK};form.Controls.Add(tb);form.Controls.Add(ok);form.AcceptButton=ok;if(form.ShowDialog(this)==DialogResult.OK&&tb.Text.Length>0){int index=target.Text.IndexOf(tb.Text,Math.Min(target.TextLength,target.SelectionStart+target.SelectionLength),StringComparison.CurrentCultureIgnoreCase);if(index<0)index=target.Text.IndexOf(tb.Text,StringComparison.CurrentCultureIgnoreCase);if(index>=0){target.Select(index,tb.Text.Length);target.ScrollToCaret();target.Focus();}else MessageBox.Show(this,"Nenalezeno v aktuální stránce / textu.");}}}
  /// <summary>
  /// Ctrl+S is consumed here. Save runs outside MakeButton, so its errors are caught locally.
  /// </summary>
  protected override bool ProcessCmdKey(ref Message msg,Keys key){if(key==(Keys.Control|Keys.S)){try{Save();}catch(Exception ex){MessageBox.Show(this,ex.Message);}return true;}return base.ProcessCmdKey(ref msg,key);}
  /// <summary>
  /// Releases the preview image and the stream it reads from, neither of which is part of the
  /// form's control tree.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing){if(image!=null)image.Dispose();if(imageStream!=null)imageStream.Dispose();}base.Dispose(disposing);}
 }
}
