/*
 * Tests a video grading window by driving it at its design size through synthetic mouse, key and
 * paint calls. The tests check the grading arithmetic, the slider, scrub, play and close
 * behaviour, and a round trip through export and reopening. A WinForms synchronization context is
 * set first and async work is awaited by pumping messages, so continuations run on the test
 * thread. Each test gets a fresh window and a temporary folder, which are removed on dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// One window at a time: WinForms under Mono keeps its message queue per thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The window at its design size, so that mouse coordinates are design coordinates, with its
/// protected handlers in reach.
/// </summary>
class Probe : Trial {
  /// <summary>
  /// The context lets awaited continuations inside the window come back to this thread, where Wait
  /// pumps them.
  /// </summary>
  public Probe() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); ClientSize = new Size(W, H); }
  public void Down(int x, int y) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
  public void Drag(int x, int y) => OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
  /// <summary>
  /// Release carries no position, so the tests never rely on where the button goes up.
  /// </summary>
  public void Up() => OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
  public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
  public void PaintOn(Graphics g) => OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, W, H)));
  /// <summary>Pumps the message loop until the task ends, as the running program would.</summary>
  public static void Wait(Task t) { var limit = DateTime.Now.AddSeconds(60); while (!t.IsCompleted && DateTime.Now < limit) { Application.DoEvents(); Thread.Sleep(5); } Assert.True(t.IsCompleted); t.Wait(); }
  /// <summary>
  /// Builds a 640 by 360 BGRA buffer filled with one opaque colour. Bytes are given in blue, green,
  /// red order.
  /// </summary>
  public static byte[] Frame(byte b, byte g, byte r) { var f = new byte[640 * 360 * 4]; for (int i = 0; i < f.Length; i += 4) { f[i] = b; f[i + 1] = g; f[i + 2] = r; f[i + 3] = 255; } return f; }
  /// <summary>
  /// Returns the blue, green and red bytes at (x, y) in such a buffer.
  /// </summary>
  public static byte[] At(byte[] f, int x, int y) => f.Skip((y * 640 + x) * 4).Take(3).ToArray();
}

public class TrialTests : IDisposable {
  readonly Probe f = new Probe();
  readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
  public TrialTests() { Directory.CreateDirectory(dir); }
  public void Dispose() { f.Dispose(); Directory.Delete(dir, true); }

  /// <summary>
  /// Grades one opaque pixel with the five values and drops alpha.
  /// </summary>
  static byte[] Px(byte b, byte g, byte r, params int[] v) => Trial.Grade(new byte[] { b, g, r, 255 }, v).Take(3).ToArray();

  [Fact]
  public void GradeRules() {
    Assert.Equal(new byte[] { 10, 120, 230 }, Px(10, 120, 230, 0, 100, 100, 0, 0));
    Assert.Equal(new byte[] { 120, 120, 120 }, Px(60, 60, 60, 10, 100, 100, 0, 0));
    Assert.Equal(new byte[] { 85, 100, 115 }, Px(100, 100, 100, 0, 100, 100, 100, 0));
    Assert.Equal(new byte[] { 46, 46, 46 }, Px(46, 46, 46, 0, 150, 100, 0, 0));
    Assert.Equal(new byte[] { 0, 0, 0 }, Px(0, 0, 0, 0, 150, 100, 0, 0));
    Assert.Equal(new byte[] { 64, 64, 64 }, Px(0, 0, 0, 0, 100, 100, 0, 100));
    var grey = Px(200, 50, 10, 0, 100, 0, 0, 0);
    Assert.True(grey[0] == grey[1] && grey[1] == grey[2] && grey[0] > 10 && grey[0] < 200);
  }

  [Fact]
  public void SliderDragSetsValueAndResetRestoresAll() {
    f.Down(332 + 55, 690); f.Drag(332 + 165, 690); f.Up();
    Assert.Equal(125, f.values[1]);
    // After Up, a further drag leaves the value as it was.
    f.Drag(332, 690);
    Assert.Equal(125, f.values[1]);
    f.Down(1385, 700);
    Assert.Equal(100, f.values[4]);
    // This press restores all five defaults, including the 125 set above.
    f.Up(); f.Down(1300, 560);
    Assert.Equal(new[] { 0, 100, 100, 0, 0 }, f.values);
  }

  [Fact]
  public void ScrubbingSetsTheFrameWithinTheClip() {
    // 241 frames, so the middle press maps to 120 and the presses past either end clamp to 240 and
    // 0.
    f.clip = Enumerable.Repeat(Probe.Frame(0, 0, 0), 241).ToList();
    f.Down(740, 567);
    Assert.Equal(120, f.frame);
    f.Drag(1400, 567);
    Assert.Equal(240, f.frame);
    f.Drag(100, 567);
    Assert.Equal(0, f.frame);
  }

  [Fact]
  public void PlayAndSpaceTogglePlaybackWhichAdvancesFrames() {
    f.clip = Enumerable.Repeat(Probe.Frame(0, 0, 0), 48).ToList();
    f.Down(60, 560);
    Assert.True(f.playing);
    var clock = System.Diagnostics.Stopwatch.StartNew();
    Probe.Wait(Task.Delay(300));
    // The upper bound allows about 24 frames a second. For example, 300 ms allows at most 8.
    Assert.InRange(f.frame, 3, clock.ElapsedMilliseconds * 24 / 1000 + 1);
    f.Key(Keys.Space);
    Assert.False(f.playing);
    f.Key(Keys.Space);
    Assert.True(f.playing);
  }

  [Fact]
  public void ClosingIsRefusedWhileBusy() {
    f.Show();
    // A busy window refuses to close.
    f.busy = true; f.Close();
    Assert.False(f.IsDisposed);
    f.busy = false; f.Close();
    Assert.True(f.IsDisposed);
  }

  [Fact]
  public void PaintShowsTheFrameAndItsGradedCopy() {
    f.clip = new List<byte[]> { Probe.Frame(60, 60, 60) };
    f.values[0] = 10;
    using (var bmp = new Bitmap(Trial.W, Trial.H))
    using (var g = Graphics.FromImage(bmp)) {
      f.PaintOn(g);
      Assert.Equal(Color.FromArgb(60, 60, 60), bmp.GetPixel(372, 336));
      // The right-hand copy shows the doubling that GradeRules expects for value 0 at 10.
      Assert.Equal(Color.FromArgb(120, 120, 120), bmp.GetPixel(1068, 336));
    }
  }

  [Fact]
  public void ExportWritesTheGradedClipThatOpensAgain() {
    _ = f.Handle; // Export reports progress through BeginInvoke, which needs the window handle
    f.clip = Enumerable.Repeat(Probe.Frame(40, 60, 100), 30).ToList();
    f.values[0] = 10;
    string path = Path.Combine(dir, "out.mp4");
    Probe.Wait(f.Export(path));
    Assert.StartsWith("Export complete", f.status);
    // No other files are left behind.
    Assert.Single(Directory.GetFiles(dir));
    f.clip.Clear();
    Probe.Wait(f.OpenClip(path));
    Assert.Equal(30, f.clip.Count);
    var px = Probe.At(f.clip[29], 320, 180);
    // Ranges around 80,120,200 allow for loss in the encoded video.
    Assert.InRange(px[0], 70, 90); Assert.InRange(px[1], 110, 130); Assert.InRange(px[2], 190, 210);
  }

  [Fact]
  public void LoadRefusesAFileThatIsNotAVideo() {
    string path = Path.Combine(dir, "note.mp4");
    File.WriteAllText(path, "not a video");
    // Text that is not a video makes MF.Load throw.
    Assert.Throws<COMException>(() => MF.Load(path));
  }

  [Fact]
  public void SampleLoadsLetterboxed() {
    Probe.Wait(f.OpenClip(Path.Combine(Path.GetDirectoryName(typeof(Trial).Assembly.Location), "Lake.mp4")));
    Assert.Equal(72, f.clip.Count);
    Assert.Equal("Lake.mp4", f.title);
    // The columns at x 40 and 600 stay black, while the centre has picture.
    Assert.Equal(new byte[] { 0, 0, 0 }, Probe.At(f.clip[0], 40, 180));
    Assert.Equal(new byte[] { 0, 0, 0 }, Probe.At(f.clip[0], 600, 180));
    Assert.True(Probe.At(f.clip[0], 320, 180).Sum(c => c) > 60);
  }
}
