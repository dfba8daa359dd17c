/*
 * Renders PDF pages and extracts their text through pdfium, loading the document either from a
 * pinned byte array or through a read callback that pulls bytes from a Source and Hit via
 * Metadata.Read. A static lock serializes every native call and the one-time library
 * initialization across all instances. PdfPanel owns one PdfDocument at a time and re-renders the
 * page image and text whenever the page number or width changes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RecoverDesk {
  public sealed class PdfDocument : IDisposable {
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDF_InitLibrary();
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr FPDF_LoadMemDocument64(IntPtr d,nuint l,string p);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr FPDF_LoadPage(IntPtr doc,int i);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDF_ClosePage(IntPtr p);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDF_CloseDocument(IntPtr d);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern double FPDF_GetPageWidth(IntPtr p);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern double FPDF_GetPageHeight(IntPtr p);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr FPDFBitmap_Create(int w,int h,int a);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDFBitmap_Destroy(IntPtr b);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDFBitmap_FillRect(IntPtr b,int l,int t,int w,int h,uint c);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDF_RenderPageBitmap(IntPtr b,IntPtr p,int x,int y,int w,int h,int rotate,int flags);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr FPDFBitmap_GetBuffer(IntPtr b);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern int FPDFBitmap_GetStride(IntPtr b);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr FPDFText_LoadPage(IntPtr p);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern int FPDFText_CountChars(IntPtr t);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern int FPDFText_GetText(IntPtr t,int s,int c,[Out] ushort[] o);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern void FPDFText_ClosePage(IntPtr t);
    [DllImport("pdfium", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr FPDF_LoadCustomDocument(IntPtr access,string password);
    static bool initialized;
    /// <summary>
    /// Guards initialized and every pdfium call, so documents on different threads never use the
    /// library at once.
    /// </summary>
    static readonly object Gate=new object();
    IntPtr document;
    /// <summary>
    /// Keeps the byte array pinned while the document is open, because the native document reads
    /// the memory in place.
    /// </summary>
    GCHandle pin;
    IntPtr access;
    /// <summary>
    /// Holding the delegate keeps it from being collected while native code still holds its
    /// function pointer.
    /// </summary>
    Delegate readerDelegate;
    Source backing;
    Hit backingHit;
    public int Pages {get;private set;}
    /// <summary>
    /// Callback for pdfium: returns 1 when all count bytes were read and 0 otherwise, including for
    /// out-of-range requests and any exception, since exceptions must not escape into native code.
    /// </summary>
    int ReadBlock(ulong position,IntPtr destination,ulong count){ try{ if(count>int.MaxValue||position>(ulong)backingHit.Length||count>(ulong)(backingHit.Length-(long)position))return 0;
        var chunk=new byte[65536]; ulong done=0;
        // Reads through a 64 KB managed chunk and copies each piece to the native destination.
        while(done<count){ int n=(int)Math.Min((ulong)chunk.Length,count-done); if(Metadata.Read(backing,backingHit,(long)(position+done),chunk,0,n)!=n)return 0; Marshal.Copy(chunk,0,IntPtr.Add(destination,(int)done),n); done+=(uint)n; }
        return 1; }catch{return 0;} }
    public PdfDocument(Source source,Hit hit){ lock(Gate){ if(hit.CachedBytes==null)source.Fresh(); Metadata.Verify(source,hit);
      // The limit is the largest 32-bit unsigned value, because on Windows the length and the
      // callback's position and count are 32 bits wide.
      if(hit.Length<1||hit.Length>4294967295L)throw new IOException("PDF náhled přes čtecí callback podporuje nejvýše 4 GB.");
      backing=source; backingHit=hit; if(!initialized){NativeLibs.Prepare();FPDF_InitLibrary();initialized=true;}
      // The 24 bytes hold the file length at offset 0, the callback pointer at offset 8 and a
      // parameter left zero at offset 16.
      bool windows=Environment.OSVersion.Platform==PlatformID.Win32NT; access=Marshal.AllocHGlobal(24); for(int i=0;i<24;i++)Marshal.WriteByte(access,i,0);
      if(windows){ Marshal.WriteInt32(access,0,(int)hit.Length); readerDelegate=new ReadWin((parameter,position,buffer,count)=>ReadBlock(position,buffer,count)); }
      else { Marshal.WriteInt64(access,0,hit.Length); readerDelegate=new ReadUnix((parameter,position,buffer,count)=>ReadBlock((ulong)position,buffer,(ulong)count)); }
      Marshal.WriteIntPtr(access,8,Marshal.GetFunctionPointerForDelegate(readerDelegate));
      // Dispose frees the access block before the constructor throws.
      document=FPDF_LoadCustomDocument(access,null); if(document==IntPtr.Zero){Dispose();throw new IOException("PDF nelze načíst ze zdroje.");}
      Pages=FPDF_GetPageCount(document); if(Pages<=0){Dispose();throw new IOException("PDF bez dostupných stránek.");}}}
    public PdfDocument(byte[] bytes){ lock(Gate){if(!initialized){NativeLibs.Prepare();FPDF_InitLibrary();initialized=true;}
      pin=GCHandle.Alloc(bytes, GCHandleType.Pinned); document=FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(),(UIntPtr)(ulong)bytes.Length,null);
      // Only the pin needs freeing here, since no document was opened.
      if(document==IntPtr.Zero){pin.Free();throw new IOException("PDF nelze načíst. Je poškozené, neúplné nebo vyžaduje heslo.");}
      Pages=FPDF_GetPageCount(document); if(Pages<=0){Dispose();throw new IOException("PDF neobsahuje dostupné stránky.");}}}
    public Bitmap Render(int index,int width){ lock(Gate){ if(backing != null){if(backingHit.CachedBytes==null)backing.Fresh();}
      if(document==IntPtr.Zero||index<0||index>=Pages)throw new IOException("Neplatná stránka PDF.");
      var page=FPDF_LoadPage(document,index); if(page==IntPtr.Zero)throw new IOException("Stránku PDF nelze načíst.");
      IntPtr bitmap=IntPtr.Zero; try{ double pw=FPDF_GetPageWidth(page),ph=FPDF_GetPageHeight(page);
        if(pw<=0||ph<=0||double.IsNaN(pw)||double.IsNaN(ph)||double.IsInfinity(pw)||double.IsInfinity(ph))throw new IOException("Neplatné rozměry stránky.");
        // Width is clamped to 200–2400 and height follows the page ratio; a 612×792 page at width
        // 1000 gives 1294, while a 100×1000 page would give 10000, so it is capped at 4000 and
        // width drops to 400.
        width=Math.Max(200,Math.Min(2400,width)); double scaled=width*ph/pw;
        if(scaled>4000){width=Math.Max(1,(int)(4000*pw/ph));scaled=4000;}
        int height=Math.Max(1,(int)scaled);
        if((long)width*height>10000000)throw new IOException("Stránka přesahuje limit náhledu.");
        bitmap=FPDFBitmap_Create(width,height,1); if(bitmap==IntPtr.Zero)throw new IOException("Nelze vytvořit bitmapu PDF.");
        // The white fill gives transparent page areas a background before the page is drawn.
        FPDFBitmap_FillRect(bitmap,0,0,width,height,0xffffffff); FPDF_RenderPageBitmap(bitmap,page,0,0,width,height,0,1);
        IntPtr buf=FPDFBitmap_GetBuffer(bitmap); int stride=FPDFBitmap_GetStride(bitmap); Bitmap result=new Bitmap(width,height,PixelFormat.Format32bppArgb);
        try{ var data=result.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
          // Copies row by row because pdfium's stride and the GDI+ stride can differ; only width*4
          // bytes of each row are pixels.
          try{ var row=new byte[width*4]; for(int y=0;y<height;y++){Marshal.Copy(IntPtr.Add(buf,y*stride),row,0,row.Length);Marshal.Copy(row,0,IntPtr.Add(data.Scan0,y*data.Stride),row.Length);} }finally{result.UnlockBits(data);}
          // The managed bitmap is disposed if the copy fails, so only a complete image is
          // returned.
          return result; }catch{result.Dispose();throw;}
        }finally{ if(bitmap!=IntPtr.Zero)FPDFBitmap_Destroy(bitmap); FPDF_ClosePage(page);} } }
    public string Text(int index){ lock(Gate){ if(backing != null){if(backingHit.CachedBytes==null)backing.Fresh();}
        if(document==IntPtr.Zero||index<0||index>=Pages)throw new IOException("Neplatná stránka.");
      var page=FPDF_LoadPage(document,index); if(page==IntPtr.Zero)throw new IOException("Stránku nelze načíst.");
      IntPtr text=IntPtr.Zero; try{text=FPDFText_LoadPage(page); if(text==IntPtr.Zero)return "";
        // Caps the character count at one million; a negative result becomes zero.
        int count=Math.Min(1000000,Math.Max(0,FPDFText_CountChars(text)));
        // The buffer has one extra slot because GetText writes a terminating zero and counts it; 5
        // characters give n=6, and n-1 drops the terminator.
        var output=new ushort[count+1]; int n=FPDFText_GetText(text,0,count,output);
        return n<=1?"":Encoding.Unicode.GetString(ToBytes(output,n-1));
      }finally{ if(text!=IntPtr.Zero)FPDFText_ClosePage(text); FPDF_ClosePage(page);} } }
    /// <summary>
    /// Reinterprets UTF-16 code units as bytes for Encoding.Unicode.
    /// </summary>
    static byte[] ToBytes(ushort[] input,int n){ var raw=new byte[n*2]; Buffer.BlockCopy(input,0,raw,0,raw.Length); return raw; }
    /// <summary>
    /// Zeroes each handle after releasing it, so repeated calls and calls from failed constructors
    /// release nothing twice.
    /// </summary>
    public void Dispose(){ lock(Gate){ if(document!=IntPtr.Zero){FPDF_CloseDocument(document);document=IntPtr.Zero;} if(pin.IsAllocated)pin.Free(); if(access!=IntPtr.Zero){Marshal.FreeHGlobal(access);access=IntPtr.Zero;} readerDelegate=null; } }
    /// <summary>
    /// The callback signatures differ because the C unsigned long is 32 bits on Windows and 64 bits
    /// on Unix-like systems.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ReadWin(IntPtr parameter,uint position,IntPtr buffer,uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ReadUnix(IntPtr parameter,nuint position,IntPtr buffer,nuint count);
  }
  class PdfPanel : UserControl {
    PictureBox view=new PictureBox {};
    TextBox text=new TextBox {Multiline=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,ReadOnly=true,Font=new Font("Consolas",10)};
    /// <summary>
    /// The width value feeds Render, which clamps it again to its own range.
    /// </summary>
    NumericUpDown page=new NumericUpDown {Minimum=1},zoom=new NumericUpDown {Minimum=400,Maximum=2400,Value=1000,Increment=200};
    Label label=new Label {};
    PdfDocument doc;
    /// <summary>
    /// Set while page limits are reset after loading, so the ValueChanged events raised then do not
    /// render.
    /// </summary>
    bool updating;
    public PdfPanel(){ Dock=DockStyle.Fill; var tools=new FlowLayoutPanel {Dock=DockStyle.Top,Height=40};
      tools.Controls.Add(new Label{Text="Stránka",AutoSize=true});page.Width=70;tools.Controls.Add(page);tools.Controls.Add(label);
      tools.Controls.Add(new Label{Text="Šířka px",AutoSize=true});tools.Controls.Add(zoom);
      var split=new SplitContainer {Dock=DockStyle.Fill,Size=new Size(900,600),Orientation=Orientation.Horizontal,SplitterDistance=350};
      var panel=new Panel {Dock=DockStyle.Fill,AutoScroll=true}; view.SizeMode=PictureBoxSizeMode.AutoSize; panel.Controls.Add(view);
      split.Panel1.Controls.Add(panel);split.Panel2.Controls.Add(text);Controls.Add(split);Controls.Add(tools);
      page.ValueChanged+=delegate{Render();};zoom.ValueChanged+=delegate{Render();}; }
    /// <summary>
    /// Maximum is set before Value so the page value stays in range for the new document.
    /// </summary>
    public void LoadPdf(byte[] bytes){ if(doc!=null)doc.Dispose();doc=null; doc=new PdfDocument(bytes); updating=true;page.Maximum=doc.Pages;page.Value=1;label.Text="/ "+doc.Pages;updating=false;Render(); }
    public void LoadSource(Source source,Hit hit){ if(doc!=null)doc.Dispose();doc=new PdfDocument(source,hit);updating=true;page.Maximum=doc.Pages;page.Value=1;label.Text="/ "+doc.Pages;updating=false;Render(); }
    /// <summary>
    /// The new image is shown before the old one is disposed; any error message replaces the text
    /// pane.
    /// </summary>
    void Render(){ if(updating||doc==null)return; try{ var image=doc.Render((int)page.Value-1,(int)zoom.Value); var old=view.Image; view.Image=image; if(old!=null)old.Dispose(); var value=doc.Text((int)page.Value-1); text.Text=value.Length>0?value:"Na této stránce nebyl nalezen text (může jít o sken).";}catch(Exception ex){text.Text=ex.Message;} }
    /// <summary>
    /// Disposes the native document and the last rendered image along with the control.
    /// </summary>
    protected override void Dispose(bool disposing){ if(disposing){ if(doc!=null)doc.Dispose(); if(view.Image!=null)view.Image.Dispose();} base.Dispose(disposing);}
  }
}
