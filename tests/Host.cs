using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;
using Message = ALBELOR.Canon.Program.Message;

// The programs that the tests start share the pipe names, the screen and the mouse: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALBELOR.Canon.Tests
{
  /// <summary>
  /// The built program as its client starts it: a pipe under a fresh name, the program started with
  /// that name and a camera file, WindowHandle read first. The program is killed after 30 s at the
  /// latest, so that a read never hangs.
  /// </summary>
  sealed class Host : IDisposable
  {
    public readonly string CameraFile = Path.GetTempFileName();
    public readonly Process Process;
    public readonly BinaryReader Reader;
    public readonly BinaryWriter Writer;
    readonly NamedPipeServerStream Pipe;
    readonly Timer Watchdog;

    public Host(params string[] cameras)
    {
      File.WriteAllLines(CameraFile, cameras);
      var name = "canon-test-" + Guid.NewGuid().ToString("N");
      Pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      Process = Start(name, CameraFile);
      Watchdog = new Timer(_ => Kill(Process), null, 30000, Timeout.Infinite);
      Assert.True(Pipe.WaitForConnectionAsync().Wait(30000), "the program connects to the pipe");
      Reader = new BinaryReader(Pipe);
      Writer = new BinaryWriter(Pipe);
      Assert.Equal(Message.WindowHandle, Read());
      Assert.NotEqual(0, Reader.ReadInt64());
    }

    public static Process Start(string arguments, string cameraFile, string tempFolder = null)
    {
      var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CanonHost.exe"), arguments)
      {
        UseShellExecute = false,
        RedirectStandardOutput = true
      };
      info.EnvironmentVariables["EOS_CAMERAS"] = cameraFile;
      if (tempFolder != null) info.EnvironmentVariables["TMPDIR"] = tempFolder;
      return Process.Start(info);
    }

    public static void Kill(Process process)
    {
      try { process.Kill(); } catch (InvalidOperationException) { }
    }

    public void Send(Message msg)
    {
      Writer.Write((int)msg);
      Writer.Flush();
    }

    public Message Read()
    {
      return (Message)Reader.ReadInt32();
    }

    /// <summary>
    /// Reads what follows Picture and checks that the bytes are a JPEG; returns its size.
    /// </summary>
    public Size ReadJpeg(string fileName)
    {
      Assert.Equal(fileName, Reader.ReadString());
      using (var image = Image.FromStream(new MemoryStream(Reader.ReadBytes(Reader.ReadInt32()))))
      {
        Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        return image.Size;
      }
    }

    /// <summary>
    /// Replaces the camera file at once, as the camera watcher must never see it half written.
    /// </summary>
    public void SetCameras(params string[] cameras)
    {
      File.WriteAllLines(CameraFile + ".new", cameras);
      File.Delete(CameraFile);
      File.Move(CameraFile + ".new", CameraFile);
    }

    public void Dispose()
    {
      Watchdog.Dispose();
      Kill(Process);
      Pipe.Dispose();
      File.Delete(CameraFile);
    }
  }
}
