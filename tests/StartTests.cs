/*
 * Checks how the host starts: with a pipe name, List is answered as the very first command with
 * each camera's name and port in file order; with no arguments, the host announces standalone mode
 * and keeps running.
 */
using System.Threading;
using Xunit;
using Message = ALBELOR.Canon.Program.Message;

namespace ALBELOR.Canon.Tests
{
  public class StartTests
  {
    [Fact]
    public void ListAsFirstCommandAfterStartWithPipe()
    {
      using (var host = new Host("Camera A;usb:1", "Camera B;usb:2"))
      {
        host.Send(Message.List);
        Assert.Equal(Message.List, host.Read());
        Assert.Equal(2, host.Reader.ReadInt32());
        var camera = new CameraInfo();
        camera.Read(host.Reader);
        Assert.Equal("Camera A", camera.Name);
        Assert.Equal("usb:1", camera.Port);
        camera.Read(host.Reader);
        Assert.Equal("Camera B", camera.Name);
        Assert.Equal("usb:2", camera.Port);
      }
    }

    [Fact]
    public void StandaloneStartStaysUpWithInstructions()
    {
      // Empty arguments start it without a pipe, and an empty camera path gives the stub no
      // cameras. The process must still be alive after 1 s.
      var process = Host.Start("", "");
      try
      {
        Assert.Equal("standalone mode", process.StandardOutput.ReadLine());
        Assert.False(process.WaitForExit(1000));
      }
      finally
      {
        Host.Kill(process);
      }
    }
  }
}
