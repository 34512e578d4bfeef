// Stand-in for the client program that starts the camera host and drives it over a named pipe.
// Usage: Client.exe PATH-TO-CanonHost.exe, then one message name a line on standard input (Open,
// List, TakePicture, StartLiveView, StopLiveView, SwitchTestMode, Close). Prints what comes back;
// pictures are written into the current folder.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Message = ALBELOR.Canon.Program.Message;

namespace ALBELOR.Canon.Client
{
  static class Client
  {
    static void Main(string[] args)
    {
      var pipeName = "canon-client-" + Guid.NewGuid().ToString("N");
      var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      var host = Process.Start(new ProcessStartInfo(Path.GetFullPath(args[0]), pipeName) { UseShellExecute = false });
      pipe.WaitForConnection();
      var printer = new Thread(() => Print(new BinaryReader(pipe), host));
      printer.Start();
      var writer = new BinaryWriter(pipe);
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        Message msg;
        if (!Enum.TryParse(line.Trim(), out msg))
        {
          Console.WriteLine("unknown message " + line);
          continue;
        }
        writer.Write((int)msg);
        writer.Flush();
      }
      // The end of the input closes this end of the pipe.
      pipe.Dispose();
      printer.Join();
    }

    static void Print(BinaryReader reader, Process host)
    {
      try
      {
        while (true)
        {
          var msg = (Message)reader.ReadInt32();
          switch (msg)
          {
            case Message.WindowHandle:
              Console.WriteLine(msg + " " + reader.ReadInt64());
              break;
            case Message.List:
              var count = reader.ReadInt32();
              Console.WriteLine(msg + " " + count);
              for (var i = 0; i < count; i++)
              {
                var camera = new CameraInfo();
                camera.Read(reader);
                Console.WriteLine("  " + camera.Name + "; " + camera.Port);
              }
              break;
            case Message.Picture:
              var picture = new PictureInfo { FileName = reader.ReadString() };
              picture.Data = reader.ReadBytes(reader.ReadInt32());
              File.WriteAllBytes(picture.FileName, picture.Data);
              Console.WriteLine(msg + " " + picture.FileName + " " + picture.Data.Length);
              break;
            case Message.Error:
              Console.WriteLine(msg + " " + reader.ReadString());
              break;
            default:
              Console.WriteLine(msg);
              break;
          }
        }
      }
      catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
      {
      }
      host.WaitForExit();
      Console.WriteLine("exit code " + host.ExitCode);
      Environment.Exit(0);
    }
  }
}
