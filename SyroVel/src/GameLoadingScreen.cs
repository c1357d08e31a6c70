/*
 * Shows a loading window sized like the chosen game resolution, drawing a band of artwork and a
 * progress bar scaled from an 800×600 design. It stays open until the caller reports completion.
 * The caller feeds SetProgress, calls Finish to show 100 % and then CloseFinished to let the form
 * close. Any earlier close is cancelled and turned into a CancelRequested event posted to the
 * form's thread. Artwork comes from embedded resources into bitmaps the form owns and releases in
 * Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal sealed class GameLoadingScreen : Form
{
    private readonly Image[] art = new Image[6];
    private readonly Image barLeft, barRight, barFill, topLeft, topRight;
    /// <summary>
    /// Only rises: SetProgress never lowers it, and it stays at most 99 until finished is set.
    /// </summary>
    private int progress;
    private string caption = "正在准备游戏…";
    /// <summary>
    /// Set by Finish or CloseFinished; while false, every close attempt is cancelled.
    /// </summary>
    private bool finished;
    public event Action CancelRequested;
    public int ProgressValue { get { return progress; } }
    public string ProgressCaption { get { return caption; } }

    public GameLoadingScreen(string root, int selectedMode = -1, int selectedWindow = -1)
    {
        Text = "天一奇迹";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.Black;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.None;
        TopMost = true;
        using (Stream iconStream = typeof(GameLoadingScreen).Assembly.GetManifestResourceStream("Launcher.ico")) { Icon = new Icon(iconStream); }
        // Six tiles forming a 3×2 grid that OnPaint reassembles.
        for (int i = 0; i < 6; i++) art[i] = ReadArt("ClassicLoading" + (i + 1) + ".jpg");
        barLeft = ReadArt("ClassicBarLeft.jpg"); barRight = ReadArt("ClassicBarRight.jpg");
        barFill = ReadArt("ClassicBarFill.jpg"); topLeft = ReadArt("ClassicTopLeft.jpg"); topRight = ReadArt("ClassicTopRight.jpg");
        int mode = 3; bool windowed = true;
        // With no explicit mode, the saved launcher options supply it; lines missing from the file
        // keep the defaults of mode 3 and windowed.
        if (selectedMode < 0) foreach (string line in File.ReadAllLines(Path.Combine(root, "Client/LauncherOption.if")))
        {
            int parsed;
            if (line.StartsWith("DevModeIndex:", StringComparison.Ordinal) && int.TryParse(line.Substring(13).Trim(), out parsed)) mode = parsed;
            if (line.StartsWith("WindowMode:", StringComparison.Ordinal)) windowed = line.Substring(11).Trim() != "0";
        }
        if (selectedMode >= 0) { mode = selectedMode; windowed = selectedWindow != 0; }
        Size[] modes = { new Size(800,600), new Size(1024,768), new Size(1152,864), new Size(1280,720), new Size(1280,1024), new Size(1440,900), new Size(1600,900), new Size(1920,1080) };
        // An index outside the eight sizes falls back to index 3, 1280×720.
        Rectangle work = Screen.PrimaryScreen.WorkingArea; Size gameSize = modes[mode>=0&&mode<modes.Length?mode:3];
        // Shrinks, never enlarges, to fit the working area minus 16 px across and 48 px down for
        // the frame. Example: 1920×1080 on a 1366×728 work area gives min(1350/1920, 680/1080) ≈
        // 0.63, so about 1208×680.
        double fit = Math.Min(1.0, Math.Min((work.Width-16.0)/gameSize.Width,(work.Height-48.0)/gameSize.Height));
        ClientSize = new Size((int)(gameSize.Width*fit),(int)(gameSize.Height*fit));
        if (!windowed) {
            // Fullscreen covers the whole primary screen without a frame, so a close button stands
            // in for the title bar's; its Location uses the enlarged ClientSize and the anchor
            // keeps it at the right edge.
            FormBorderStyle = FormBorderStyle.None; Bounds = Screen.PrimaryScreen.Bounds;
            Button closeLoading = new Button { Text = "×", Size = new Size(42, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ClientSize.Width - 48, 6), FlatStyle = FlatStyle.Flat, ForeColor = Color.Gainsboro, BackColor = Color.FromArgb(35,30,25) };
            closeLoading.Click += delegate { Close(); }; Controls.Add(closeLoading);
        }
        // BeginInvoke raises CancelRequested after this handler returns, so subscribers run
        // outside the close sequence and decide what to do while the window stays open.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!finished) { e.Cancel = true; if (CancelRequested != null) BeginInvoke(CancelRequested); } };
    }

    private static Image ReadArt(string name)
    {
        // Copies into a new Bitmap so the returned image no longer depends on the resource stream
        // disposed here; OnPaint relies on this when it casts barFill to Bitmap.
        using (Stream stream = typeof(GameLoadingScreen).Assembly.GetManifestResourceStream(name))
        using (Image image = Image.FromStream(stream)) return new Bitmap(image);
    }
    public void SetProgress(int value, string text)
    {
        // Clamps to 0..99 (0..100 once finished) and keeps the larger of old and new. Example: 40
        // then 30 leaves 40; 120 before Finish gives 99.
        progress = Math.Max(progress, Math.Min(finished ? 100 : 99, Math.Max(0, value)));
        // A blank text keeps the previous caption.
        if (!string.IsNullOrWhiteSpace(text)) caption = text;
        Invalidate();
    }
    /// <summary>
    /// Update repaints at once so 100 % shows even if the UI thread stays busy right after.
    /// </summary>
    public void Finish() { finished = true; progress = 100; caption = "加载完成，正在进入游戏…"; Invalidate(); Update(); }
    /// <summary>
    /// Setting finished first lets the FormClosing handler allow this close.
    /// </summary>
    public void CloseFinished() { finished = true; Close(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g = e.Graphics; int w = ClientSize.Width, h = ClientSize.Height;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Layout uses an 800×600 design grid scaled by sx and sy; the header is two 400-wide
        // halves, 69 units tall.
        float sx=w/800f,sy=h/600f; g.DrawImage(topLeft,new RectangleF(0,0,400*sx,69*sy)); g.DrawImage(topRight,new RectangleF(400*sx,0,400*sx,69*sy));
        // The art is 1280×735 source pixels scaled uniformly to the window width and centred in
        // the 431-unit band between header and bar; bottom is that band's height and also the clip
        // height.
        float srcW=1280, srcArtH=735, scale=w/srcW, top=69*sy, bottom=431*sy;
        // Example: at 800×600, scale is 0.625 and the art is about 459 px tall, so artTop = 69 +
        // (431 − 459.4)/2 ≈ 54.8 and the clip trims the overhang.
        float artTop=top+(bottom-srcArtH*scale)/2;
        GraphicsState clip = g.Save();
        g.SetClip(new RectangleF(0,top,w,bottom));
        // Columns are 512, 512 and 256 source pixels wide and rows 512 and 223 tall, adding up to
        // 1280×735; each tile draws only that part of its bitmap.
        for (int i=0;i<6;i++) { int col=i%3,row=i/3; float x=col*512*scale,y=artTop+(row==0?0:512*scale); float sw=(col==2?256:512),sh=(row==0?512:223); g.DrawImage(art[i],new RectangleF(x,y,sw*scale,sh*scale),new RectangleF(0,0,sw,sh),GraphicsUnit.Pixel); }
        g.Restore(clip);
        g.DrawImage(barLeft,new RectangleF(0,500*sy,400*sx,100*sy)); g.DrawImage(barRight,new RectangleF(400*sx,500*sy,400*sx,100*sy));
        // The track runs from x 72 to 728 and y 540 to 555 in design units.
        int x0=(int)Math.Round(72*sx),x1=(int)Math.Round(728*sx),y0=(int)Math.Round(540*sy),y1=(int)Math.Round(555*sy);
        // Example: at 800 px wide and progress 50, the track is 656 px and 328 px are filled.
        int fill=(int)Math.Round((x1-x0)*progress/100.0);
        // Each row takes the colour of barFill's middle column at the proportionally matching row,
        // giving a vertical gradient stretched to any width.
        if (fill>0) { Bitmap bar=(Bitmap)barFill; for(int y=y0;y<y1;y++) { int s=Math.Min(bar.Height-1,(y-y0)*bar.Height/(y1-y0)); using(SolidBrush b=new SolidBrush(bar.GetPixel(bar.Width/2,s))) g.FillRectangle(b,x0,y,fill,1); } }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { foreach (Image item in art) item.Dispose(); barLeft.Dispose(); barRight.Dispose(); barFill.Dispose(); topLeft.Dispose(); topRight.Dispose(); }
        base.Dispose(disposing);
    }
}
