/*
 * Runs the camera host. In standalone mode it logs to a console and saves pictures to the temp
 * folder; otherwise it connects as a client to the named pipe given as the first argument. A pool
 * thread reads Int32 message ids from the pipe and queues each command onto the form's UI thread,
 * where the Canon SDK handler is created lazily and a session is opened on a listed camera.
 * Replies and camera events are written under LockObject, so messages from different threads do
 * not interleave on the pipe. Test mode replaces the camera with screenshots and a generated
 * color-cycling live view. Ending the pipe, an error response or an unhandled exception closes the
 * handler and the form, which ends the program.
 */
using EOSDigital.API;
using EOSDigital.SDK;
using System;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;

namespace ALBELOR.Canon
{
  internal class Program
  {
    /// <summary>
    /// Message ids on the pipe: the client's commands, then the program's replies and events.
    /// </summary>
    internal enum Message
    {
      Open, Close, List, TakePicture, StartLiveView, StopLiveView, SwitchTestMode,
      WindowHandle, Error, DeviceBusy, Picture, CameraConnected, CameraDisconnected, CameraShutdown, CameraAdded
    }

    /// <summary>
    /// Set once the form's handle exists; while it is null, ExecuteOnMainThread drops actions.
    /// </summary>
    static MainForm MainForm;
    /// <summary>
    /// Guards Writer and every write to the pipe; it is also held while Handler is created.
    /// </summary>
    static object LockObject = new object();
    static bool StandAlone;
    static string PipeName = null;
    /// <summary>
    /// Position in the SDK camera list that OpenSession opens.
    /// </summary>
    static int CameraIndex = 0;
    /// <summary>
    /// Counter for test-mode screenshot names: screen1.jpg, screen2.jpg, and so on.
    /// </summary>
    static int TestIndex = 0;
    static Camera _CurrentCamera = null;
    static object CommandLock = new object();
    public static bool TestMode = false;

    /// <summary>
    /// Set when the pipe connects and set back to null when the listener ends; every send checks
    /// Writer first.
    /// </summary>
    static BinaryReader Reader;
    static BinaryWriter Writer;

    static CanonAPI Handler;

    [DllImport("kernel32.dll")]
    static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    public static extern bool FreeConsole();

    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr GetWindowDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    public static extern ulong BitBlt(IntPtr hDestDC,
        int x, int y, int nWidth, int nHeight, IntPtr hSrcDC,
        int xSrc, int ySrc, int dwRop);

    static void Main(string[] args)
    {
      // The handlers are hooked before the form is created, so failures during startup are logged
      // too.
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      Application.ThreadException += Application_ThreadException;
	  ErrorHandler.NonSevereErrorHappened += ErrorHandler_NonSevereErrorHappened;

      // No arguments means standalone mode; otherwise the first argument is the pipe name.
      StandAlone = args.Length == 0;
      if (!StandAlone) PipeName = args[0];
      else
      {
        AllocConsole();
        Debug.Listeners.Add(new ConsoleTraceListener());
        Debug.WriteLine("standalone mode\nleft button: take picture\nright button: switch live mode\nkey t: switch test mode");
      }
      // Blocks until the form closes, which is what ExitProgram triggers.
      Application.Run(new MainForm(StandAlone));
      Debug.WriteLine("canon host main exit");
    }

    static void ErrorHandler_NonSevereErrorHappened(object sender, ErrorCode ex)
    {
      Debug.WriteLine("canon host non severe error " + ex);
    }

    static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
      Debug.WriteLine("canon host thread exception: " + e.Exception);
      ExitProgram();
    }

    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      Debug.WriteLine("canon host unhandled error (terminating:" + e.IsTerminating + "):" + e.ExceptionObject);
      // A terminating exception ends the process anyway; otherwise the form is closed to end it.
      if (!e.IsTerminating) ExitProgram();
    }

    /// <summary>
    /// Queues the action on the form's UI thread without waiting for it; before FormReady has run,
    /// the action is dropped and only logged.
    /// </summary>
    public static void ExecuteOnMainThread(Action action)
    {
      if (MainForm == null)
      {
        Debug.WriteLine("canon host no mainform yet");

      } else
      {
        MainForm.BeginInvoke(action);
      }
    }

    public static void RunListener()
    {
      // Standalone mode has no pipe, so the listener returns at once without exiting the program.
      if (PipeName == null) return;
      Debug.WriteLine("canon host listener on thread " + Thread.CurrentThread.ManagedThreadId);
      try
      {
        using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous))
        {
          Debug.WriteLine("canon host listener starts " + PipeName);
          // Blocks until the pipe server accepts the connection.
          pipe.Connect();
          Reader = new BinaryReader(pipe);
          Writer = new BinaryWriter(pipe);
          Debug.WriteLine("canon host listener started");
          // The window handle is sent from another pool thread while this thread goes on to read
          // commands.
          ThreadPool.QueueUserWorkItem(_ => WindowHandle(MainForm.Handle));
          // Returns on a Close message; a broken or ended pipe throws instead, which lands in the
          // catch below.
          ReadFromPipe();
        }
      }
      catch (Exception ex)
      {
        Debug.WriteLine("canon host listener exception: " + ex.Message);
      }
      // The pipe is closed: every later send is skipped.
      lock (LockObject)
      {
        Writer = null;
      }
      ExitProgram();
    }

    static void ReadFromPipe()
    {
      while (true)
      {
        // Each command is a single Int32 with no payload; ids not handled below are ignored and
        // reading goes on.
        Message msg = (Message)Reader.ReadInt32();
        Debug.WriteLine("canon host got message " + msg);
        switch (msg)
        {
          case Message.Open: ExecuteOnMainThread(() => OpenSession()); break;
          case Message.Close: return;
          case Message.List: ExecuteOnMainThread(ListCameras); break;
          case Message.TakePicture: ExecuteOnMainThread(TakePicture); break;
          case Message.StartLiveView: ExecuteOnMainThread(StartLiveView); break;
          case Message.StopLiveView: ExecuteOnMainThread(StopLiveView); break;
          case Message.SwitchTestMode: ExecuteOnMainThread(SwitchTestMode); break;
        }
      }
    }

    /// <summary>
    /// Drives the green status color; test mode counts as ready even when no camera is open.
    /// </summary>
    public static bool CameraReady
    {
      get
      {
        return CurrentCamera != null || TestMode;
      }
    }

    /// <summary>
    /// Reply layout: the List id, an Int32 count, then each camera's name and port as strings
    /// written by CameraInfo.Write.
    /// </summary>
    static void ListCameras()
    {
      DoWithChecks(() =>
      {
        if (!Initialize()) return;
        var list = Handler.GetCameraList();
        if (Writer != null)
        {
          lock (LockObject)
          {
            SendMessage(Message.List);
            Writer.Write(list.Count);
            foreach (var camera in list)
            {
              var cameraInfo = new CameraInfo
              {
                Name = camera.DeviceName,
                Port = camera.PortName
              };
              cameraInfo.Write(Writer);
            }
          }
        }
      });
    }

    /// <summary>
    /// In test mode the primary screen is captured as JPEG and delivered like a camera download.
    /// Otherwise a photo is triggered, and the picture arrives later through Camera_DownloadReady.
    /// </summary>
    public static void TakePicture()
    {
      if (TestMode)
      {
        PictureDownloaded(ScreenShotAsJpg(), "screen" + ++TestIndex + ".jpg");
      }
      else
      {
        DoWithChecks(() =>
        {
          Debug.WriteLine("canon host take picture on thread " + Thread.CurrentThread.ManagedThreadId);
          // A missing session is reported as an error, which also ends the program through
          // SendErrorResponse.
          if (!OpenSession())
            SendErrorResponse("canon host has no session");
          else
            CurrentCamera?.TakePhotoAsync();
        });
      }
    }

    /// <summary>
    /// A busy camera or a failed autofocus only sends DeviceBusy, and the program keeps running.
    /// Any other SDK error or exception is sent as an Error message, after which the program exits.
    /// </summary>
    static void DoWithChecks(Action action)
    {
      try
      {
        action();
      } catch (SDKException ex)
      {
        var code = ex.Error;
        var msg = ex.Message;
        Debug.WriteLine("canon host " + code + ": " + msg);
        switch (code)
        {
          case ErrorCode.DEVICE_BUSY:
          case ErrorCode.TAKE_PICTURE_AF_NG:
            SendMessage(Message.DeviceBusy);
            break;

          default:
            SendErrorResponse(msg);
            break;
        }
      }
      catch (Exception ex)
      {
        SendErrorResponse(ex.ToString());
      }
    }

    /// <summary>
    /// Layout: the Error id, then the text. SendMessage takes LockObject again, which Monitor
    /// allows on the same thread, so the id and the text go out together. The program exits after
    /// every error response.
    /// </summary>
    static void SendErrorResponse(string msg)
    {
      lock (LockObject)
      {
        Debug.WriteLine("canon host error response:  " + msg);
        SendMessage(Message.Error);
        if (Writer != null)
          Writer.Write(msg);
      }
      ExitProgram();
    }

    /// <summary>
    /// Skips the write silently once Writer is null.
    /// </summary>
    static void SendMessage(Message msg)
    {
      lock (LockObject)
      {
        if (Writer != null)
          Writer.Write((int)msg);
      }
    }

    /// <summary>
    /// Creates the SDK handler on first use and reuses it until CloseHandler or a camera shutdown
    /// clears it; returns false only if creating it throws.
    /// </summary>
    static bool Initialize()
    {
      try
      {
        lock (LockObject)
        {
          if (Handler == null)
          {
            Debug.WriteLine("canon host open camera handler");
            Handler = new CanonAPI();
            Handler.CameraAdded += sender => CameraAdded();
          }
          return true;
        }
      } catch (Exception ex)
      {
        Debug.WriteLine("canon host initialize error " + ex.Message);
      }
      return false;
    }

    /// <summary>
    /// Empty frames are skipped, and a frame that fails to decode is logged and dropped; the bitmap
    /// is disposed once it has been drawn.
    /// </summary>
    private static void OnLiveViewImage(Stream imgStream)
    {
      try
      {
        if (imgStream.Length <= 0) return;
        using (var bitmap = new Bitmap(imgStream))
        {
          MainForm.DrawLiveViewImage(bitmap);
        }
      } catch (Exception ex)
      {
        Debug.WriteLine("error reading from live image stream: " + ex.Message);
      }
    }

    private static void Camera_LiveViewUpdated(Camera sender, Stream img)
    {
      OnLiveViewImage(img);
    }

    /// <summary>
    /// Setting a different camera sends CameraConnected or CameraDisconnected; setting the same
    /// value again sends nothing.
    /// </summary>
    static Camera CurrentCamera
    {
      get
      {
        return _CurrentCamera;
      }
      set
      {
        if (value != _CurrentCamera)
        {
          _CurrentCamera = value;
          SendMessage(_CurrentCamera == null ? Message.CameraDisconnected : Message.CameraConnected);
        }
      }
    }

    /// <summary>
    /// Opens a session only when none is open, and returns true if one is open afterwards. With an
    /// empty camera list and CameraIndex 0, the check 0 &gt;= 0 holds, so it returns false. The
    /// finally block repaints the status color on every exit, exceptions included.
    /// </summary>
    static bool OpenSession()
    {
      try
      {
        if (!Initialize()) return false;
        if (CurrentCamera == null)
        {
          var list = Handler.GetCameraList();
          var count = list.Count;
          if (CameraIndex >= count)
          {
            Debug.WriteLine("canon host found no camera with index " + CameraIndex + " and count " + count);
            return false;
          }
          var currentCamera = list[CameraIndex];
          Debug.WriteLine("canon host open camera " + CameraIndex + " " + currentCamera.DeviceName);
          // CurrentCamera is assigned only after OpenSession succeeds, so an open that throws
          // sends no Connected message and the next call tries again.
          currentCamera.OpenSession();
          CurrentCamera = currentCamera;
          currentCamera.CameraHasShutdown += Camera_CameraHasShutdown;
          currentCamera.DownloadReady += Camera_DownloadReady;
          currentCamera.LiveViewUpdated += Camera_LiveViewUpdated;
          // Pictures are to be saved to the host, and their downloads arrive through the
          // DownloadReady handler hooked above.
          currentCamera.SetSetting(PropertyID.SaveTo, (int)SaveTo.Host);
          currentCamera.SetCapacity(4096, Int32.MaxValue);
        }
        return true;
      } finally
      {
        InvalidateMainForm();
      }
    }

    /// <summary>
    /// The buffer is sized from Info.Size, and the download is copied into it in place before it is
    /// passed on.
    /// </summary>
    static void Camera_DownloadReady(Camera camera, DownloadInfo Info)
    {
      var imageData = new byte[Info.Size];
      using (var memoryStream = new MemoryStream(imageData))
      {
        using (var stream = camera.DownloadFile(Info))
        {
          stream.CopyTo(memoryStream);
        }
        PictureDownloaded(imageData, Info.FileName);
      }
    }

    /// <summary>
    /// In standalone mode the bytes are written to the temp folder under the given file name.
    /// Otherwise the program sends the Picture id, the file name, an Int32 byte count and the
    /// bytes, then flushes.
    /// </summary>
    static void PictureDownloaded(byte[] image, string fileName)
    {
      Debug.WriteLine("canon host picture " + fileName + " " + image.Length);
      if (StandAlone)
      {
        var filePath = Path.Combine(Path.GetTempPath(), fileName);
        Debug.WriteLine("writing " + filePath + " " + image.Length + " bytes ");
        File.WriteAllBytes(filePath, image);
      }
      else
      {
        lock (LockObject)
        {
          if (Writer != null)
          {
            Writer.Write((int)Message.Picture);
            Writer.Write(fileName);
            Writer.Write(image.Length);
            Writer.Write(image);
            Writer.Flush();
          }
          else
          {
            Debug.WriteLine("canon host no writer available to send picture");
          }
        }
      }
    }

    /// <summary>
    /// The form is captured first, then the handler and the form are closed on the UI thread;
    /// closing the form ends Application.Run in Main. Before the form exists, nothing is closed.
    /// </summary>
    static void ExitProgram()
    {
      try
      {
        Debug.WriteLine("canon host exit program from thread " + Thread.CurrentThread.ManagedThreadId);
        if (MainForm != null)
        {
          var mainForm = MainForm;
          ExecuteOnMainThread(() =>
          {
            try
            {
              Debug.WriteLine("canon host close camera handler and mainform on thread " + Thread.CurrentThread.ManagedThreadId);
              CloseHandler();
              mainForm.Close();
            }
            catch (Exception ex)
            {
              Debug.WriteLine("canon host error closing mainform " + ex.Message);
            }
          });
        }
      } catch  (Exception ex)
      {
        Debug.WriteLine("canon host exit program error: " + ex.Message);
      }
    }

    /// <summary>
    /// Clearing CurrentCamera sends CameraDisconnected if a camera was set.
    /// </summary>
    static void CloseHandler()
    {
      if (Handler != null)
      {
        Handler.Dispose();
        Handler = null;
        CurrentCamera = null;
      }
    }

    /// <summary>
    /// After a shutdown the handler is disposed too, so the next Initialize creates a fresh one and
    /// a later check can reopen a camera.
    /// </summary>
    private static void Camera_CameraHasShutdown(Camera camera)
    {
      Debug.WriteLine("canon host camera shutdoown on thread " + Thread.CurrentThread.ManagedThreadId);
      SendMessage(Message.CameraShutdown);
      if (camera.IsLiveViewOn)
        camera.StopLiveView(true);
      if (Handler != null)
      { 
        Handler.Dispose();
        Handler = null;
      }
      CurrentCamera = null;
    }

    private static void CameraAdded()
    {
      Debug.WriteLine("canon host camera added");
      SendMessage(Message.CameraAdded);
    }

    /// <summary>
    /// Called after a debounced device change or when test mode ends. Opening a session sends
    /// CameraConnected through CurrentCamera, while finding no camera just returns false quietly.
    /// </summary>
    internal static void CheckCameras()
    {
      Debug.WriteLine("canon host check cameras (connected:" + (CurrentCamera == null ? "-" : CurrentCamera.ToString()) + ")");
      DoWithChecks(() =>
      {
        if (!Initialize()) return;
        OpenSession();
      });
    }

    /// <summary>
    /// The listener runs on a pool thread because ReadFromPipe loops until the pipe closes.
    /// </summary>
    internal static void FormReady(MainForm mainForm)
    {
      MainForm = mainForm;
      ThreadPool.QueueUserWorkItem(state => RunListener());
    }

    /// <summary>
    /// The client is told Connected when test mode turns on; when it turns off it is told
    /// Disconnected, unless a camera session stays open, and real cameras are checked again.
    /// </summary>
    internal static void SwitchTestMode()
    {
      TestMode = !TestMode;
      if (TestMode || CurrentCamera == null)
        SendMessage(TestMode ? Message.CameraConnected : Message.CameraDisconnected);
      if (!TestMode) CheckCameras();
      InvalidateMainForm();
    }

    static void InvalidateMainForm()
    {
      if (MainForm != null)
        MainForm.Invalidate();
    }

    /// <summary>
    /// The screenshot bitmap is disposed once it has been encoded.
    /// </summary>
    private static byte[] ScreenShotAsJpg()
    {
      using (var screenShot = ScreenShot())
      {
        return SaveImageAsJpeg(screenShot);
      }
    }

    private static Image ScreenShot()
    {
      var screenRectangle = Screen.PrimaryScreen.Bounds;
      var hwnd = GetDesktopWindow();
      return GetWindowBitmap(hwnd, screenRectangle);
    }

    /// <summary>
    /// Copies the given rectangle of the window's device context into a new bitmap. Both DCs are
    /// released in finally even if the copy fails, and the caller owns the returned image.
    /// </summary>
    private static Image GetWindowBitmap(IntPtr hWindow, Rectangle rect)
    {
      Image img = new Bitmap(rect.Width, rect.Height);
      using (var graphics = Graphics.FromImage(img))
      {
        var graphicsDC = IntPtr.Zero;
        var windowDC = IntPtr.Zero;
        try
        {
          graphicsDC = graphics.GetHdc();
          windowDC = GetWindowDC(hWindow); //get the window device context (state of the window)
          BitBlt(graphicsDC, 0, 0, rect.Width, rect.Height, windowDC, rect.Left, rect.Top, 0x00CC0020);  //copies from window to graphics
        }
        finally
        {
          if (windowDC != IntPtr.Zero)
            ReleaseDC(hWindow, windowDC); //release device context if allocated
          if (graphicsDC != IntPtr.Zero)
            graphics.ReleaseHdc(graphicsDC);
        }
      }
      return img;
    }

    static EncoderParameters _JpegEncoderParameters = null;
    /// <summary>
    /// Quality-95 parameters, built once on first use.
    /// </summary>
    private static EncoderParameters JpegEncoderParameters
    {
      get
      {
        if (_JpegEncoderParameters == null)
          _JpegEncoderParameters = GetQualityEncoderParameters(95);
        return _JpegEncoderParameters;
      }
    }

    static ImageCodecInfo _JpegCodecInfo = null;
    private static ImageCodecInfo JpegCodecInfo
    {
      get
      {
        if (_JpegCodecInfo == null)
          _JpegCodecInfo = FillJpegCodecInfo("image/jpeg");
        return _JpegCodecInfo;
      }
    }

    /// <summary>
    /// Returns the first installed encoder with the given MIME type, or null if none matches.
    /// </summary>
    private static ImageCodecInfo FillJpegCodecInfo(string mimeType)
    {
      ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
      foreach (ImageCodecInfo ici in info)
        if (ici.MimeType == mimeType)
          return ici;
      return null;
    }

    public static EncoderParameters GetQualityEncoderParameters(int quality)
    {
      var qualityParam = new EncoderParameter(Encoder.Quality, quality);
      var encoderParams = new EncoderParameters(1);
      encoderParams.Param[0] = qualityParam;
      return encoderParams;
    }

    /// <summary>
    /// Encodes into memory and returns a copy of the written bytes.
    /// </summary>
    private static byte[] SaveImageAsJpeg(Image image)
    {
      using (var memoryFileStream = new MemoryStream())
      {
        image.Save(memoryFileStream, JpegCodecInfo, JpegEncoderParameters);
        return memoryFileStream.ToArray();
      }
    }

    /// <summary>
    /// If no session can be opened, nothing starts; frames arrive through Camera_LiveViewUpdated.
    /// </summary>
    internal static void StartLiveView()
    {
      if (TestMode)
        TestModeLiveView(true);
      else
      {
        if (CurrentCamera == null) OpenSession();
        if (CurrentCamera != null) CurrentCamera.StartLiveView();
      }
    }

    internal static void StopLiveView()
    {
      if (TestMode)
        TestModeLiveView(false);
      else
        CurrentCamera?.StopLiveView(true);
      // Repaints so that the status color replaces the last frame.
      InvalidateMainForm();
    }

    /// <summary>
    /// Handshake lock between TestModeLiveView and the frame generator.
    /// </summary>
    static object TestModeLiveLock = new object();
    static bool TestModeLiveRunning = false;
    /// <summary>
    /// Blocks the caller until the generator confirms the change. To start, it queues the generator
    /// and waits for the pulse sent after TestModeLiveRunning is set. To stop, it pulses the
    /// generator out of its 50 ms wait and waits for the pulse the generator sends on leaving. A
    /// request that matches the current state returns at once.
    /// </summary>
    private static void TestModeLiveView(bool enable)
    {
      lock (TestModeLiveLock)
      {
        if (TestModeLiveRunning == enable) return;
        if (TestModeLiveRunning && !enable)
        {
          Monitor.Pulse(TestModeLiveLock);
        }
        else if (!TestModeLiveRunning & enable)
        {
          ThreadPool.QueueUserWorkItem(RunTestModeLiveViewGenerator);
        }
        Monitor.Wait(TestModeLiveLock);
      }
    }

    /// <summary>
    /// Draws a 1056x704 frame about every 50 ms in a hue that cycles every 4 seconds. Monitor.Wait
    /// releases the lock between frames so a stop request can pulse in, and a pulse breaks the
    /// loop. At 6 seconds elapsed, fraction = (6 % 4) / 4 = 0.5, which gives a cyan frame.
    /// </summary>
    private static void RunTestModeLiveViewGenerator(object _)
    {
      var start = DateTime.UtcNow;
      lock (TestModeLiveLock)
      {
        if (TestModeLiveRunning) return;
        TestModeLiveRunning = true;
        Monitor.Pulse(TestModeLiveLock);
        var rect = new Rectangle(0, 0, 1056, 704);
        using (var bitmap = new Bitmap(rect.Width, rect.Height))
        using (var graphics = Graphics.FromImage(bitmap))
          while (TestModeLiveRunning)
          {
            var elapsed = (DateTime.UtcNow - start).TotalSeconds;
            var fraction = (elapsed % 4) / 4;
            var color = HSL2RGB(fraction, 1, 0.5);
            using (var brush = new SolidBrush(color))
            {
              graphics.FillRectangle(brush, rect);
            }
            MainForm.DrawLiveViewImage(bitmap);
            if (Monitor.Wait(TestModeLiveLock, 50))
            {
              break;
            }
          }
        TestModeLiveRunning = false;
        Monitor.Pulse(TestModeLiveLock);
      }
    }

    /// <summary>
    /// In test mode the generator's state decides; otherwise the camera's own live-view flag does.
    /// </summary>
    internal static void ToggleLiveView()
    {
      if (TestMode)
        TestModeLiveView(!TestModeLiveRunning);
      else if (CurrentCamera != null && CurrentCamera.IsLiveViewOn)
        StopLiveView();
      else
        StartLiveView();
    }

    // send handle to canon client
    internal static void WindowHandle(IntPtr handle)
    {
      // Sent as an Int64, so the field is 8 bytes whatever the pointer size.
      lock (LockObject)
      {
        if (Writer != null)
        {
          Writer.Write((int)Message.WindowHandle);
          Writer.Write(handle.ToInt64());
        }
      }
    }

    /// <summary>
    /// Converts hue, saturation and lightness, each from 0 to 1, to RGB. For h = 0.25, s = 1, l =
    /// 0.5: v = 1 and m = 0, and h * 6 = 1.5 gives sextant 1 with fract 0.5, so r = mid2 = 0.5, g =
    /// 1 and b = 0, about (128, 255, 0). A hue of 1.0 gives sextant 6, which matches no case, so
    /// the color stays gray.
    /// </summary>
    public static Color HSL2RGB(double h, double sl, double l)
    {
      double v;
      double r, g, b;

      r = l;   // default to gray
      g = l;
      b = l;
      v = (l <= 0.5) ? (l * (1.0 + sl)) : (l + sl - l * sl);
      // A v of 0 or less, as when l is 0, keeps the gray default.
      if (v > 0)
      {
        double m;
        double sv;
        int sextant;
        double fract, vsf, mid1, mid2;

        m = l + l - v;
        sv = (v - m) / v;
        h *= 6.0;
        sextant = (int)h;
        fract = h - sextant;
        vsf = v * sv * fract;
        mid1 = m + vsf;
        mid2 = v - vsf;

        switch (sextant)
        {
          case 0:
            r = v;
            g = mid1;
            b = m;
            break;
          case 1:
            r = mid2;
            g = v;
            b = m;
            break;
          case 2:
            r = m;
            g = v;
            b = mid1;
            break;
          case 3:
            r = m;
            g = mid2;
            b = v;
            break;
          case 4:
            r = mid1;
            g = m;
            b = v;
            break;
          case 5:
            r = v;
            g = m;
            b = mid2;
            break;
        }
      }
      var R = Convert.ToByte(r * 255.0f);
      var G = Convert.ToByte(g * 255.0f);
      var B = Convert.ToByte(b * 255.0f);

      return Color.FromArgb(R, G, B);
    }

  }
}
