/*
 * Runs the built host through Host, sending client messages and reading replies in order, so each
 * test pins down both which messages come back and in what sequence. Replies a test does not read
 * are left in the pipe when Host is disposed and the process is killed.
 */
using System.Windows.Forms;
using Xunit;
using Message = ALBELOR.Canon.Program.Message;

namespace ALBELOR.Canon.Tests
{
  /// <summary>
  /// The client's commands and the camera events, through the program as its client runs it.
  /// </summary>
  public class PipeTests
  {
    /// <summary>
    /// The second Open must not tell CameraConnected again; if it did, the read after
    /// CameraConnected would get a second CameraConnected instead of List. The List payload is
    /// never read.
    /// </summary>
    [Fact]
    public void OpenTellsCameraConnectedOnce()
    {
      using (var host = new Host("Camera A;usb:1"))
      {
        host.Send(Message.Open);
        host.Send(Message.Open);
        host.Send(Message.List);
        Assert.Equal(Message.CameraConnected, host.Read());
        Assert.Equal(Message.List, host.Read());
      }
    }

    /// <summary>
    /// No Open is sent, so CameraConnected before Picture shows that TakePicture opens the session
    /// itself. The stub camera numbers its shots from one, which gives IMG_0001.JPG.
    /// </summary>
    [Fact]
    public void TakePictureOpensASessionAndSendsTheCamerasJpeg()
    {
      using (var host = new Host("Camera A;usb:1"))
      {
        host.Send(Message.TakePicture);
        Assert.Equal(Message.CameraConnected, host.Read());
        Assert.Equal(Message.Picture, host.Read());
        host.ReadJpeg("IMG_0001.JPG");
      }
    }

    /// <summary>
    /// With an empty camera file no session can open, so the error text is read in full before the
    /// test waits up to 10 s for the process to exit.
    /// </summary>
    [Fact]
    public void TakePictureWithNoCameraIsAnErrorThatEndsTheProgram()
    {
      using (var host = new Host())
      {
        host.Send(Message.TakePicture);
        Assert.Equal(Message.Error, host.Read());
        Assert.Equal("canon host has no session", host.Reader.ReadString());
        Assert.True(host.Process.WaitForExit(10000));
      }
    }

    /// <summary>
    /// The stub camera stays busy from the shot until its download, and the exposure lasts 200 ms.
    /// So the second TakePicture arrives while it is busy, and DeviceBusy comes back ahead of the
    /// first Picture. A shot after that download is numbered 2.
    /// </summary>
    [Fact]
    public void TakePictureOnABusyCameraIsDeviceBusyAndTheProgramGoesOn()
    {
      using (var host = new Host("Camera A;usb:1"))
      {
        host.Send(Message.TakePicture);
        host.Send(Message.TakePicture);
        Assert.Equal(Message.CameraConnected, host.Read());
        Assert.Equal(Message.DeviceBusy, host.Read());
        Assert.Equal(Message.Picture, host.Read());
        host.ReadJpeg("IMG_0001.JPG");
        host.Send(Message.TakePicture);
        Assert.Equal(Message.Picture, host.Read());
        host.ReadJpeg("IMG_0002.JPG");
      }
    }

    /// <summary>
    /// Test mode tells CameraConnected even with no camera in the file, and its screenshots are
    /// numbered from 1 at the primary screen's size.
    /// </summary>
    [Fact]
    public void TestModeTakesScreenshots()
    {
      using (var host = new Host())
      {
        host.Send(Message.SwitchTestMode);
        Assert.Equal(Message.CameraConnected, host.Read());
        host.Send(Message.TakePicture);
        host.Send(Message.TakePicture);
        Assert.Equal(Message.Picture, host.Read());
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, host.ReadJpeg("screen1.jpg"));
        Assert.Equal(Message.Picture, host.Read());
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, host.ReadJpeg("screen2.jpg"));
        host.Send(Message.SwitchTestMode);
        Assert.Equal(Message.CameraDisconnected, host.Read());
      }
    }

    [Fact]
    public void CloseWithACameraOpenEndsTheProgram()
    {
      using (var host = new Host("Camera A;usb:1"))
      {
        host.Send(Message.Open);
        Assert.Equal(Message.CameraConnected, host.Read());
        host.Send(Message.Close);
        Assert.True(host.Process.WaitForExit(10000));
      }
    }

    [Fact]
    public void TheClientClosingThePipeEndsTheProgram()
    {
      using (var host = new Host("Camera A;usb:1"))
      {
        host.Send(Message.Open);
        Assert.Equal(Message.CameraConnected, host.Read());
        // BinaryWriter.Close also closes the pipe stream under it, so the host sees the client's
        // end of the pipe go away.
        host.Writer.Close();
        Assert.True(host.Process.WaitForExit(10000));
      }
    }

    [Fact]
    public void CameraAddedAndShutDownAreTold()
    {
      using (var host = new Host("Camera A;usb:1"))
      {
        host.Send(Message.Open);
        Assert.Equal(Message.CameraConnected, host.Read());
        // The stub watches the camera file about every 200 ms, so the added line raises
        // CameraAdded. Removing Camera A's line shuts down its open session, which must reach the
        // client as CameraShutdown and then CameraDisconnected.
        host.SetCameras("Camera A;usb:1", "Camera B;usb:2");
        Assert.Equal(Message.CameraAdded, host.Read());
        host.SetCameras("Camera B;usb:2");
        Assert.Equal(Message.CameraShutdown, host.Read());
        Assert.Equal(Message.CameraDisconnected, host.Read());
      }
    }
  }
}
