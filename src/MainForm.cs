/*
 * Window that shows the host's status and live view, and turns window events into work for
 * Program. Device-change messages are debounced on pool threads before a camera check is queued to
 * the UI thread. Mouse and key input queue picture, live-view and test-mode actions the same way.
 * Once its handle exists, the form hands itself to Program, which starts the pipe listener. The
 * background is painted orange in test mode, green when a camera is ready and gray otherwise, and
 * live-view frames are drawn letterboxed over it.
 */
using EOSDigital.API;
using EOSDigital.SDK;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace ALBELOR.Canon
{
  internal class MainForm : Form
  {
    const int WM_DEVICECHANGE = 0x219;
    /// <summary>
    /// Milliseconds with no further device change before cameras are checked; each new message
    /// restarts the wait.
    /// </summary>
    public static int DeviceChangeDelay = 500;
    object DeviceChangeLock = new object();

    /// <summary>
    /// In standalone mode the window is a normal taskbar window; otherwise it starts minimized,
    /// borderless and off the taskbar.
    /// </summary>
    public MainForm(bool standAlone)
    {
      WindowState = standAlone ? FormWindowState.Normal : FormWindowState.Minimized;
      if (!standAlone) FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = standAlone;
      Text = "CanonHost";
    }

    protected override void WndProc(ref Message m)
    {
      // Each message gets its own pool thread, so the message loop is not held up by the debounce
      // wait.
      if (m.Msg == WM_DEVICECHANGE) ThreadPool.QueueUserWorkItem(DeviceChange);
      base.WndProc(ref m);
    }

    /// <summary>
    /// Debounce: a new worker first wakes every older worker still waiting, which then logs and
    /// gives up, and then it waits itself. Only a worker that sees no newer message within
    /// DeviceChangeDelay queues CheckCameras. Five messages 100 ms apart therefore yield one check,
    /// about 500 ms after the last one.
    /// </summary>
    void DeviceChange(object obj)
    {
      lock (DeviceChangeLock)
      {
        // signal all waiters to stop waiting:
        Monitor.PulseAll(DeviceChangeLock);
      }

      lock (DeviceChangeLock)
      {
        // wait until another device change pulses or timeout
        if (!Monitor.Wait(DeviceChangeLock, DeviceChangeDelay))
        {
          Program.ExecuteOnMainThread(Program.CheckCameras);
        } else
        {
          Debug.WriteLine("canon host device change ignored");
        }
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      var color = Program.TestMode ? Brushes.Orange : Program.CameraReady ? Brushes.Green : Brushes.Gray;
      e.Graphics.FillRectangle(color, ClientRectangle);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);
      Debug.WriteLine("canon host window handle " + Handle + " created on thread " + Thread.CurrentThread.ManagedThreadId);
      // FormReady runs only once a handle exists, because ExecuteOnMainThread relies on
      // BeginInvoke, which needs one.
      Program.FormReady(this);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      Debug.WriteLine(e.Button);
      switch (e.Button)
      {
        // Even though this handler runs on the UI thread, the actions are queued, so they run
        // after the handler returns.
        case MouseButtons.Left: Program.ExecuteOnMainThread(Program.TakePicture); break;
        case MouseButtons.Right: Program.ExecuteOnMainThread(Program.ToggleLiveView); break;
      }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
      base.OnKeyPress(e);
      switch (e.KeyChar)
      {
        case 't': Program.ExecuteOnMainThread(Program.SwitchTestMode); break;
      }
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
    }

    /// <summary>
    /// Letterboxes the frame: the image keeps its aspect ratio at the largest size that fits, and
    /// the two leftover bands are filled black. For an 800x600 client and a 1056x704 frame (ratio
    /// 1.5 &gt; 1.33), the height becomes 800/1.5 = 533 and the image sits at y = 33, leaving a top
    /// band 33 high and a bottom band 34 high.
    /// </summary>
    internal void DrawLiveViewImage(Bitmap image)
    {
      // Frames that reach a disposed form are dropped.
      if (IsDisposed) return;
      var clientRect = ClientRectangle;
      var wClient = clientRect.Width;
      var hClient = clientRect.Height;
      var wImage = image.Width;
      var hImage = image.Height;
      Rectangle imageRect;
      Rectangle topRect;
      Rectangle botRect;
      var aspectRatioClient = (float)wClient / hClient;
      var aspectRatioImage = (float)wImage / hImage;
      if (aspectRatioClient < aspectRatioImage)
      {
        // Y doesn't fit
        var newHImage = (int)(wClient / aspectRatioImage);
        imageRect = new Rectangle(0, (hClient - newHImage) / 2, wClient, newHImage);
        topRect = new Rectangle(0, 0, wClient, imageRect.Top);
        botRect = new Rectangle(0, imageRect.Bottom, wClient, hClient - imageRect.Bottom);
      }
      else
      {
        // X doesn't fit
        var newWImage = (int)(hClient * aspectRatioImage);
        imageRect = new Rectangle((wClient - newWImage) / 2, 0, newWImage, hClient);
        topRect = new Rectangle(0, 0, imageRect.Left, hClient);
        botRect = new Rectangle(imageRect.Right, 0, wClient - imageRect.Right, hClient);
      }

      // Draws straight to the window rather than invalidating it, so the next OnPaint covers the
      // frame with the status color.
      using (var graph = CreateGraphics())
      {
        graph.FillRectangles(Brushes.Black, new Rectangle[] { topRect, botRect });
        graph.DrawImage(image, imageRect);
      }
    }
  }
}
