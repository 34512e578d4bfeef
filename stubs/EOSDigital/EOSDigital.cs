// Stand-in for the camera SDK wrapper (EOSDigital) and the camera, written from the program's calls.
// The connected cameras are the lines "device name;port name" of the text file named by the
// environment variable EOS_CAMERAS; pictures and live view frames are drawn JPEGs.
using EOSDigital.SDK;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace EOSDigital.SDK
{
  public enum ErrorCode { DEVICE_BUSY, TAKE_PICTURE_AF_NG }

  public enum PropertyID { SaveTo }

  public enum SaveTo { Host }
}

namespace EOSDigital.API
{
  public static class ErrorHandler
  {
    /// <summary>
    /// This stub never raises the event, unlike EOSDigital, which raises it when an SDK call
    /// returns a non-severe error.
    /// </summary>
    public static event Action<object, ErrorCode> NonSevereErrorHappened;
  }

  public class SDKException : Exception
  {
    public ErrorCode Error { get; }

    public SDKException(ErrorCode error) : base("camera error " + error)
    {
      Error = error;
    }
  }

  public class DownloadInfo
  {
    public string FileName { get; }
    public int Size { get; }
    internal readonly byte[] Data;

    internal DownloadInfo(string fileName, byte[] data)
    {
      FileName = fileName;
      Size = data.Length;
      Data = data;
    }
  }

  /// <summary>
  /// Looks at the camera file about every 200 ms while it lives: a new line raises CameraAdded, and
  /// a gone line shuts down its camera.
  /// </summary>
  public class CanonAPI : IDisposable
  {
    public event Action<CanonAPI> CameraAdded;
    readonly Dictionary<string, Camera> Cameras = new Dictionary<string, Camera>();
    volatile bool Disposed;

    public CanonAPI()
    {
      var known = ReadLines();
      new Thread(() =>
      {
        while (!Disposed)
        {
          Thread.Sleep(200);
          List<string> lines;
          try { lines = ReadLines(); } catch (IOException) { continue; }
          if (Disposed) return;
          foreach (var line in lines.Except(known)) CameraAdded?.Invoke(this);
          known = lines;
          Camera[] gone;
          lock (Cameras)
          {
            gone = Cameras.Values.Where(camera => !lines.Contains(camera.Line)).ToArray();
            foreach (var camera in gone) Cameras.Remove(camera.Line);
          }
          foreach (var camera in gone) camera.ShutDown();
        }
      }) { IsBackground = true }.Start();
    }

    static List<string> ReadLines()
    {
      var path = Environment.GetEnvironmentVariable("EOS_CAMERAS");
      if (path == null || !File.Exists(path)) return new List<string>();
      return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
    }

    public List<Camera> GetCameraList()
    {
      lock (Cameras)
      {
        return ReadLines().Select(line =>
        {
          Camera camera;
          if (!Cameras.TryGetValue(line, out camera)) Cameras[line] = camera = new Camera(line);
          return camera;
        }).ToList();
      }
    }

    public void Dispose()
    {
      Disposed = true;
    }
  }

  public class Camera
  {
    public event Action<Camera> CameraHasShutdown;
    public event Action<Camera, DownloadInfo> DownloadReady;
    public event Action<Camera, Stream> LiveViewUpdated;
    public string DeviceName { get; }
    public string PortName { get; }
    public bool IsLiveViewOn { get; private set; }
    internal readonly string Line;
    readonly Dictionary<PropertyID, int> Settings = new Dictionary<PropertyID, int>();
    readonly object BusyLock = new object();
    int BytesPerSector, FreeClusters;
    bool SessionOpen, Busy;
    int PictureCount;

    internal Camera(string line)
    {
      Line = line;
      var parts = line.Split(';');
      DeviceName = parts[0].Trim();
      PortName = parts.Length > 1 ? parts[1].Trim() : "";
    }

    public void OpenSession()
    {
      SessionOpen = true;
    }

    internal void ShutDown()
    {
      if (!SessionOpen) return;
      SessionOpen = false;
      CameraHasShutdown?.Invoke(this);
    }

    /// <summary>
    /// This stub only records the value, unlike EOSDigital, which writes the property to the camera
    /// through the SDK.
    /// </summary>
    public void SetSetting(PropertyID property, int value)
    {
      Settings[property] = value;
    }

    /// <summary>
    /// This stub only stores the numbers, unlike EOSDigital, which sends the capacity to the
    /// camera.
    /// </summary>
    public void SetCapacity(int bytesPerSector, int freeClusters)
    {
      BytesPerSector = bytesPerSector;
      FreeClusters = freeClusters;
    }

    /// <summary>
    /// Busy from the shot until its picture is downloaded; the picture is ready after a 200 ms exposure.
    /// </summary>
    public void TakePhotoAsync()
    {
      int number;
      lock (BusyLock)
      {
        if (Busy) throw new SDKException(ErrorCode.DEVICE_BUSY);
        Busy = true;
        number = ++PictureCount;
      }
      new Thread(() =>
      {
        Thread.Sleep(200);
        DownloadReady?.Invoke(this, new DownloadInfo(string.Format("IMG_{0:0000}.JPG", number), Draw(600, 400, number)));
      }) { IsBackground = true }.Start();
    }

    public Stream DownloadFile(DownloadInfo info)
    {
      lock (BusyLock) Busy = false;
      return new MemoryStream(info.Data);
    }

    public void StartLiveView()
    {
      if (IsLiveViewOn) return;
      IsLiveViewOn = true;
      new Thread(() =>
      {
        for (var frame = 1; IsLiveViewOn; frame++)
        {
          using (var stream = new MemoryStream(Draw(300, 200, frame)))
            LiveViewUpdated?.Invoke(this, stream);
          Thread.Sleep(100);
        }
      }) { IsBackground = true }.Start();
    }

    public void StopLiveView(bool turnOff)
    {
      IsLiveViewOn = false;
    }

    /// <summary>
    /// A JPEG in the camera's own colour with a white disc whose place moves with the count.
    /// </summary>
    byte[] Draw(int width, int height, int count)
    {
      using (var bitmap = new Bitmap(width, height))
      using (var graphics = Graphics.FromImage(bitmap))
      using (var stream = new MemoryStream())
      {
        graphics.Clear(Color.FromArgb(255, Color.FromArgb(DeviceName.GetHashCode())));
        graphics.FillEllipse(Brushes.White, count * 17 % (width - height / 2), height / 4, height / 2, height / 2);
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
      }
    }
  }
}
