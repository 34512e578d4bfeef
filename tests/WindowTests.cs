/*
 * Starts the host standalone with one stub camera, then drives its window with xdotool, judging
 * the results by files in its own temp folder and by pixels copied from the screen.
 * StandaloneWindow starts the process, finds the window and reads its geometry, and on Dispose
 * kills the process and removes the folder. Until polls because pictures, colours and frames
 * appear asynchronously. Two tests instead run MainForm and Program inside the test process
 * itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ALBELOR.Canon.Tests
{
  /// <summary>
  /// The program started with no argument, with one camera and its own temp folder, used through
  /// its window as a user does (xdotool) and seen on the screen.
  /// </summary>
  sealed class StandaloneWindow : IDisposable
  {
    /// <summary>
    /// This folder is passed to the host as TMPDIR, so pictures land in it. It also holds the
    /// camera file.
    /// </summary>
    public readonly string TempFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public readonly Rectangle Bounds;
    readonly Process Process;
    readonly string Id;

    public StandaloneWindow()
    {
      var cameraFile = Path.Combine(TempFolder, "cameras.txt");
      File.WriteAllText(cameraFile, "Camera A;usb:1\n");
      Process = Host.Start("", cameraFile, TempFolder);
      // With --sync, the search waits until a visible window named exactly CanonHost exists; if
      // several match, the first id is used.
      Id = XDoTool("search --sync --onlyvisible --name ^CanonHost$").Split('\n')[0];
      var geometry = XDoTool("getwindowgeometry --shell " + Id);
      // Parses the NAME=number lines of the --shell output, for example "WIDTH=640" gives 640.
      Func<string, int> value = name => int.Parse(geometry.Split(new[] { name + "=" }, StringSplitOptions.None)[1].Split('\n')[0]);
      Bounds = new Rectangle(value("X"), value("Y"), value("WIDTH"), value("HEIGHT"));
    }

    static string XDoTool(string arguments)
    {
      using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
      {
        Assert.True(process.WaitForExit(20000), "in time: xdotool " + arguments);
        return process.StandardOutput.ReadToEnd().Trim();
      }
    }

    public void Click(int button)
    {
      // Moves the pointer to 50,50 inside the window and clicks; 1 is the left button and 3 the
      // right.
      XDoTool("mousemove --window " + Id + " 50 50 click " + button);
    }

    public void Key(string key)
    {
      XDoTool("key --window " + Id + " " + key);
    }

    public Bitmap Capture()
    {
      // Copies the window's rectangle from the screen, so whatever lies on top of the window is
      // captured too.
      var bitmap = new Bitmap(Bounds.Width, Bounds.Height);
      using (var graphics = Graphics.FromImage(bitmap))
        graphics.CopyFromScreen(Bounds.Location, Point.Empty, Bounds.Size);
      return bitmap;
    }

    public int Centre()
    {
      using (var shot = Capture())
        return shot.GetPixel(shot.Width / 2, shot.Height / 2).ToArgb();
    }

    /// <summary>
    /// Polls every 100 ms and fails the test once 10 s have passed without the condition holding.
    /// </summary>
    public static void Until(Func<bool> condition, string what)
    {
      var watch = Stopwatch.StartNew();
      while (!condition())
      {
        Assert.True(watch.ElapsedMilliseconds < 10000, "in time: " + what);
        Thread.Sleep(100);
      }
    }

    public void Dispose()
    {
      Host.Kill(Process);
      // Waits for the exit so that the process no longer writes into the folder when it is
      // deleted.
      Process.WaitForExit();
      Directory.Delete(TempFolder, true);
    }
  }

  public class WindowTests
  {
    static bool IsBlack(Color color)
    {
      // Channels below 16 count as black, so near-black pixels from JPEG compression still pass as
      // bands.
      return color.R < 16 && color.G < 16 && color.B < 16;
    }

    [Fact]
    public void StandaloneClickTakesPicturesIntoTheTempFolder()
    {
      using (var window = new StandaloneWindow())
      {
        window.Click(1);
        StandaloneWindow.Until(() => File.Exists(Path.Combine(window.TempFolder, "IMG_0001.JPG")), "a camera picture");
        // The t key switches to test mode, after which the same left click saves a screenshot
        // instead.
        window.Key("t");
        window.Click(1);
        StandaloneWindow.Until(() => File.Exists(Path.Combine(window.TempFolder, "screen1.jpg")), "a screenshot in test mode");
      }
    }

    [Fact]
    public void StatusColourIsGrayThenGreenThenOrange()
    {
      using (var window = new StandaloneWindow())
      {
        // The centre pixel must equal the named colour exactly, not just approximately.
        StandaloneWindow.Until(() => window.Centre() == Color.Gray.ToArgb(), "gray with no camera");
        window.Click(1);
        StandaloneWindow.Until(() => window.Centre() == Color.Green.ToArgb(), "green with a session");
        window.Key("t");
        StandaloneWindow.Until(() => window.Centre() == Color.Orange.ToArgb(), "orange in test mode");
      }
    }

    [Fact]
    public void LiveViewIsDrawnLetterboxedAndRightClickSwitchesIt()
    {
      using (var window = new StandaloneWindow())
      {
        // Camera frames and the colour wheel are 3:2: black bands above and below the image.
        var width = window.Bounds.Width;
        var height = window.Bounds.Height;
        // For a 600×500 window, 600/1.5 = 400, so top = (500 − 400)/2 = 50. The bands are then
        // checked at rows 48 and 451, and the image at rows 52 and 447.
        var top = (height - (int)(width / 1.5f)) / 2;
        Assert.True(top > 2);
        Func<Bitmap, bool> framed = shot => IsBlack(shot.GetPixel(width / 2, top - 2)) && IsBlack(shot.GetPixel(width / 2, height - top + 1))
          && !IsBlack(shot.GetPixel(2, top + 2)) && !IsBlack(shot.GetPixel(width - 3, height - top - 3)) && !IsBlack(shot.GetPixel(width / 2, height / 2));
        window.Click(3);
        StandaloneWindow.Until(() => { using (var shot = window.Capture()) return framed(shot); }, "camera frames between two bands");
        // The second right click stops live view. The stub draws a frame every 100 ms with a
        // moving disc, so an unchanged middle row 500 ms apart shows that no frames arrive any
        // more.
        window.Click(3);
        Thread.Sleep(500);
        using (var before = window.Capture())
        {
          Thread.Sleep(500);
          using (var after = window.Capture())
            for (var x = 0; x < width; x++)
              Assert.Equal(before.GetPixel(x, height / 2), after.GetPixel(x, height / 2));
        }

        // In test mode, live view shows the colour wheel instead. A fully saturated centre has one
        // channel above 240 and one below 16.
        window.Key("t");
        window.Click(3);
        StandaloneWindow.Until(() =>
        {
          using (var shot = window.Capture())
          {
            var centre = shot.GetPixel(width / 2, height / 2);
            return framed(shot) && Math.Max(centre.R, Math.Max(centre.G, centre.B)) > 240 && Math.Min(centre.R, Math.Min(centre.G, centre.B)) < 16;
          }
        }, "a fully saturated colour-wheel frame between two bands");
      }
    }

    class DeviceChangeForm : MainForm
    {
      public DeviceChangeForm() : base(true) { }

      public void DeviceChange()
      {
        // The message goes straight into WndProc on the UI thread through Invoke, since the form's
        // handler runs on that thread.
        var message = System.Windows.Forms.Message.Create(Handle, 0x219, IntPtr.Zero, IntPtr.Zero);
        Invoke((Action)(() => WndProc(ref message)));
      }
    }

    [Fact]
    public void DeviceChangeBurstChecksCamerasHalfASecondAfterTheLast()
    {
      var cameraFile = Path.GetTempFileName();
      File.WriteAllText(cameraFile, "Camera A;usb:1\n");
      // The form and the stub SDK run inside this process, so the stub reads the camera file from
      // this process's environment.
      Environment.SetEnvironmentVariable("EOS_CAMERAS", cameraFile);
      DeviceChangeForm form = null;
      var ui = new Thread(() => Application.Run(form = new DeviceChangeForm()));
      ui.Start();
      try
      {
        StandaloneWindow.Until(() => form != null && form.IsHandleCreated, "the window");
        // The changes land at about 0, 300 and 600 ms. At 900 ms the last one is only 300 ms old,
        // so no check may have run yet; the session should open around 1100 ms.
        for (var i = 0; i < 3; i++)
        {
          form.DeviceChange();
          Thread.Sleep(300);
        }
        Assert.False(Program.CameraReady, "no check during the burst");
        StandaloneWindow.Until(() => Program.CameraReady, "a session opened after the burst");
      }
      finally
      {
        // Closing on the UI thread ends Application.Run, which lets Join return.
        form.Invoke((Action)form.Close);
        ui.Join();
        File.Delete(cameraFile);
      }
    }

    [Fact]
    public void HSL2RGBGoesRoundTheWheelAndGivesGrayAtOne()
    {
      // Hue (i + 0.25)/6 lies a quarter into sextant i at full saturation and half lightness. For
      // i = 0, red is 255, green 0.25 × 255 ≈ 64, and blue 0.
      var sextants = new[] { Color.FromArgb(255, 64, 0), Color.FromArgb(191, 255, 0), Color.FromArgb(0, 255, 64),
        Color.FromArgb(0, 191, 255), Color.FromArgb(64, 0, 255), Color.FromArgb(255, 0, 191) };
      for (var i = 0; i < 6; i++)
        Assert.Equal(sextants[i], Program.HSL2RGB((i + 0.25) / 6, 1, 0.5));
      Assert.Equal(Color.FromArgb(128, 128, 128), Program.HSL2RGB(1, 1, 0.5));
    }
  }
}
