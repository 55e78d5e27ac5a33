/*
 * Runs a single-window colour-grading tool whose whole interface is painted by hand on a fixed
 * 1440×810 design canvas and scaled to the window. OnPaint draws the source frame and a freshly
 * graded copy from the shared clip list, the frame index and the five slider values. OnMouseDown
 * maps clicks back into design coordinates to load, export, play, scrub or start a slider drag.
 * OnMouseMove then keeps feeding Adjust until OnMouseUp ends the drag. Loading and export run on
 * worker tasks while busy blocks input and closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading.Tasks;

public class Trial : Form {
  public const int W = 1440, H = 810;
  const string mint = "#64E5CB", pale = "#AFC2D8", ink = "#101A28", paper = "#F1F6FC", panel = "#172538", track = "#385069";
  /// <summary>
  /// Each entry is one 640×360 frame of 4 bytes per pixel in blue, green, red, alpha order, the
  /// layout Grade and Shot both assume.
  /// </summary>
  public List<byte[]> clip = new List<byte[]>();
  public int frame;
  /// <summary>
  /// -1 means no drag, 0 to 4 is a slider index and 5 is the timeline.
  /// </summary>
  int drag = -1;
  public int[] values = { 0, 100, 100, 0, 0 };
  public string status = "Open an MP4 or try the sample", title = "No clip";
  public bool busy, playing, compare;
  string[] names = { "Exposure", "Contrast", "Saturation", "Temperature", "Shadows" };
  int[] lo = { -30, 50, 0, -100, -100 }, hi = { 30, 150, 200, 100, 100 };
  System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
  Stopwatch clock = new Stopwatch();
  int start;
  /// <summary>
  /// Set at the start of each paint; Box, T and Btn draw through it, so they work only inside
  /// OnPaint.
  /// </summary>
  Graphics g;

  [STAThread]
  static void Main() {
    Application.EnableVisualStyles();
    // A negative result from startup ends the program before any window opens.
    if (MF.MFStartup(0x20070, 0) < 0) { MessageBox.Show("Windows Media Foundation is required."); return; }
    Application.Run(new Trial());
    MF.MFShutdown();
  }
  public Trial() {
    Text = "Film Restore Pro   |   Windows Trial";
    DoubleBuffered = true;
    BackColor = Color.FromArgb(11, 17, 28);
    AutoScaleMode = AutoScaleMode.None;
    ClientSize = new Size(Math.Min(W, Screen.PrimaryScreen.WorkingArea.Width - 40), Math.Min(H, Screen.PrimaryScreen.WorkingArea.Height - 80));
    MinimumSize = new Size(850, 540);
    StartPosition = FormStartPosition.CenterScreen;
    ResizeRedraw = true;
    KeyPreview = true;
    timer.Interval = 15;
    timer.Tick += delegate {
      if (playing && clip.Count > 0) {
        // Frames advance at 24 per second from the frame where playback began and wrap to loop;
        // for example, with start 10 and 500 ms elapsed, the frame is 22.
        int n = (start + (int)(clock.ElapsedMilliseconds * 24 / 1000)) % clip.Count;
        if (n != frame) { frame = n; Invalidate(); }
      }
    };
    // Closing is refused while a load or export is running, because those tasks write back into
    // this form.
    FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; return; } timer.Stop(); };
  }
  public static byte[] Grade(byte[] src, int[] v) {
    double[,] map = new double[3, 256];
    double exp = Math.Pow(2.0, v[0] / 10.0);
    for (int ch = 0; ch < 3; ch++)
      for (int i = 0; i < 256; i++) {
        // Channel 0 is blue and 2 is red, so temperature 100 scales red by 1.15 and blue by 0.85,
        // with green unchanged; exposure 10 then doubles the value.
        double x = i / 255.0 * (1 + (ch - 1) * v[3] * .0015) * exp;
        // Contrast pivots around 0.18, so that level stays fixed while others spread or gather.
        x = (x - 0.18) * v[1] / 100 + 0.18;
        double m = 1 - Math.Min(1, Math.Max(0, x));
        // The lift fades with the cube of the distance from white; at black, shadows 100 adds
        // 0.25, and at white it adds nothing.
        map[ch, i] = Math.Min(1, Math.Max(0, x + v[4] * .0025 * m * m * m));
      }
    byte[] dst = new byte[src.Length];
    double sat = v[2] * .01;
    for (int p = 0; p < src.Length; p += 4) {
      double b = map[0, src[p]], gg = map[1, src[p + 1]], r = map[2, src[p + 2]];
      double lum = .2126 * r + .7152 * gg + .0722 * b;
      // Chroma is split with BT.709 weights and scaled by saturation, so 0 leaves only luma (grey)
      // and 200 doubles the colour difference.
      double cb = (b - lum) / 1.8556 * sat, cr = (r - lum) / 1.5748 * sat;
      dst[p] = Clamp(lum + 1.8556 * cb);
      dst[p + 1] = Clamp(lum - .187324 * cb - .468124 * cr);
      dst[p + 2] = Clamp(lum + 1.5748 * cr);
      dst[p + 3] = 255;
    }
    return dst;
  }
  static byte Clamp(double x) => (byte)Math.Max(0, Math.Min(255, x * 255 + .5));
  void Box(int x, int y, int w, int h, string col) { using (var b = new SolidBrush(ColorTranslator.FromHtml(col))) g.FillRectangle(b, x, y, w, h); }
  void T(string t, int x, int y, int size, string col = "#F1F6FC", bool bold = false) { using (var f = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel)) using (var b = new SolidBrush(ColorTranslator.FromHtml(col))) g.DrawString(t, f, b, x, y); }
  void Btn(string label, int x, int y, int w, bool on = false) { Box(x, y, w, 46, on ? mint : track); T(label, x + 14, y + 10, 18, on ? ink : paper, true); }
  void Shot(byte[] pixels, int x) {
    // Pinning lets the Bitmap read the array in place, which must hold at least 640×360×4 bytes;
    // the handle is always freed.
    var gh = GCHandle.Alloc(pixels, GCHandleType.Pinned);
    try {
      using (var bmp = new Bitmap(640, 360, 640 * 4, PixelFormat.Format32bppRgb, gh.AddrOfPinnedObject()))
        g.DrawImage(bmp, new Rectangle(x, 147, 672, 378), new Rectangle(0, 0, 640, 360), GraphicsUnit.Pixel);
    } finally { gh.Free(); }
  }
  protected override void OnPaint(PaintEventArgs e) {
    g = e.Graphics;
    // All drawing uses design coordinates; this transform stretches them to the current client
    // size.
    g.ScaleTransform((float)ClientSize.Width / W, (float)ClientSize.Height / H);
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    Box(0, 0, W, H, "#0C1420");
    Box(0, 0, W, 88, panel);
    Box(36, 25, 7, 39, mint);
    T("Film Restore Pro", 58, 18, 34, paper, true);
    T("WINDOWS TRIAL", 352, 34, 16, mint, true);
    Btn("Open MP4", 914, 21, 140);
    Btn("Try sample", 1068, 21, 146);
    Btn("Export MP4", 1228, 21, 168, true);
    T("SOURCE", 36, 103, 19, pale, true);
    T(title, 155, 103, 19);
    T("COLOR GRADE", 732, 103, 19, mint, true);
    T("640 × 360    /    24 fps    /    Silent", 1108, 103, 18, pale);
    Box(36, 147, 672, 378, ink);
    Box(732, 147, 672, 378, ink);
    // The graded image is recomputed from the current values on every repaint.
    if (clip.Count > 0) { Shot(clip[frame], 36); Shot(Grade(clip[frame], values), 732); }
    else { T("Load a video to begin", 220, 312, 26, pale); T("Preview", 1000, 312, 26, pale); }
    Btn(playing ? "Pause" : "Play", 36, 544, 100);
    // Shows whole seconds and then the frame within that second, not hundredths; frame 50 reads
    // 02:02.
    T(String.Format("{0:00}:{1:00}", frame / 24, frame % 24), 155, 552, 22);
    Box(236, 565, 1008, 5, track);
    // Max(1, …) keeps this from dividing by zero when the clip holds zero or one frame.
    int p = frame * 1008 / Math.Max(1, clip.Count - 1);
    Box(236, 565, p, 5, mint);
    Box(231 + p, 555, 10, 25, mint);
    Btn("Reset", 1284, 544, 120);
    Box(36, 610, 1368, 122, panel);
    for (int i = 0; i < 5; i++) {
      int x = 60 + i * 272; T(names[i], x, 630, 19, pale, true);
      T(i == 0 ? (values[i] / 10.0).ToString("0.0", CultureInfo.InvariantCulture) : values[i].ToString(), x + 173, 628, 22, mint, true);
      // Maps the value into a 220-pixel track; exposure 0 with range −30..30 gives 30×220/60 =
      // 110, the midpoint.
      int h = (values[i] - lo[i]) * 220 / (hi[i] - lo[i]);
      Box(x, 688, 220, 6, track); Box(x, 688, h, 6, mint); Box(x + h - 6, 679, 12, 24, paper);
    }
    T(status, 36, 753, 20, mint);
    T("ABC DEVELOPMENT", 1214, 755, 17, pale, true);
  }
  void Stop() { playing = false; timer.Stop(); }
  void Toggle() {
    if (clip.Count == 0) return;
    if (playing) Stop(); else { start = frame; clock.Restart(); playing = true; timer.Start(); }
    Invalidate();
  }
  public async Task OpenClip(string path) {
    Stop(); busy = true; status = "Loading video…"; Invalidate();
    try {
      // Loading runs off the UI thread, and the clip is replaced only on success, so a failed load
      // keeps the previous clip.
      clip = await Task.Run(() => MF.Load(path));
      frame = 0; title = Path.GetFileName(path);
      if (title.Length > 34) title = title.Substring(0, 30) + "…";
      values = new int[] { 0, 100, 100, 0, 0 };
      status = "Ready   /   " + clip.Count + " frames   /   Trial exports up to 10 seconds";
    } catch (Exception ex) { status = "Could not open video. Choose a local H.264 MP4."; MessageBox.Show(ex.Message, Text); }
    finally { busy = false; Invalidate(); }
  }
  public async Task Export(string path) {
    Stop(); busy = true; status = "Exporting…"; Invalidate();
    // The temporary file sits in the target folder, so the final File.Move stays on one volume;
    // finally removes it if the move never happened.
    string tmp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid() + ".mp4");
    try {
      // Progress is reported every fifth step and marshalled to the UI thread; the busy check
      // keeps a late callback from overwriting the final status.
      await Task.Run(delegate { MF.Save(tmp, clip, x => Grade(x, values), i => { if (i % 5 == 0) BeginInvoke(new Action(() => { if (busy) { status = "Exporting   " + i + "%"; Invalidate(); } })); }); });
      File.Move(tmp, path);
      status = "Export complete   /   H.264 MP4   /   640 × 360   /   Silent";
    } catch (Exception ex) { status = "Export failed. Use a new file name in a writable folder."; MessageBox.Show(ex.Message, Text); }
    finally { busy = false; Invalidate(); if (File.Exists(tmp)) { try { File.Delete(tmp); } catch {} } }
  }
  protected override void OnKeyDown(KeyEventArgs e) { if (!busy && e.KeyCode == Keys.Space) Toggle(); }
  protected override async void OnMouseDown(MouseEventArgs e) {
    if (busy) return;
    // Undoes the paint scaling so that the hit tests below use design coordinates.
    int x = e.X * W / ClientSize.Width, y = e.Y * H / ClientSize.Height;
    if (y >= 21 && y <= 67) {
      if (x >= 914 && x <= 1054) {
        using (var d = new OpenFileDialog { Filter = "H.264 video|*.mp4", CheckFileExists = true })
          if (d.ShowDialog() == DialogResult.OK) await OpenClip(d.FileName);
      } else if (x >= 1068 && x <= 1214) await OpenClip(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lake.mp4"));
      else if (x >= 1228 && x <= 1396 && clip.Count > 0) {
        Stop();
        using (var d = new SaveFileDialog { Filter = "MP4 video|*.mp4", FileName = "FRP-Trial.mp4" })
          if (d.ShowDialog() == DialogResult.OK) {
            // File.Move throws when the destination exists, so existing names are refused up
            // front.
            if (File.Exists(d.FileName)) { MessageBox.Show("Please choose a new file name."); }
            else await Export(d.FileName);
          }
      }
    } else if (y >= 544 && y <= 590) {
      if (x < 140) Toggle();
      else if (x >= 1284) values = new int[] { 0, 100, 100, 0, 0 };
      else if (x >= 225) { Stop(); drag = 5; Adjust(x); }
    } else if (y >= 655 && y <= 725 && x >= 48 && x < 1390) { drag = (x - 48) / 272; Adjust(x); }
    Invalidate();
  }
  void Adjust(int x) {
    // Scrubbing maps the 1008-pixel track onto the frame range; with 241 frames, x = 740 gives
    // 504×240/1008 = frame 120, clamped to the clip.
    if (drag == 5) frame = Math.Max(0, Math.Min(clip.Count - 1, (x - 236) * Math.Max(0, clip.Count - 1) / 1008));
    else if (drag >= 0 && drag < 5) values[drag] = lo[drag] + (int)Math.Round(Math.Min(1, Math.Max(0, (x - 60 - drag * 272) / 220.0)) * (hi[drag] - lo[drag]));
    Invalidate();
  }
  /// <summary>
  /// The drag continues only while the left button is held and no load or export is running.
  /// </summary>
  protected override void OnMouseMove(MouseEventArgs e) { if (!busy && drag >= 0 && e.Button == MouseButtons.Left) Adjust(e.X * W / ClientSize.Width); }
  protected override void OnMouseUp(MouseEventArgs e) { drag = -1; }
}
