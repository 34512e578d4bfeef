/*
 * CameraInfo writes Name then Port as two length-prefixed strings, so Read must take them back in
 * that same order; PictureInfo pairs a file name with image bytes.
 */
using EOSDigital.API;
using System.IO;

namespace ALBELOR.Canon
{
  public class CameraInfo
  {
    public string Name;
    public string Port;

    public void Write(BinaryWriter writer)
    {               
      writer.Write(Name);
      writer.Write(Port);
    }

    public void Read(BinaryReader reader)
    {
      Name = reader.ReadString();
      Port = reader.ReadString();
    }
  }

  public class PictureInfo
  {
    public string FileName;
    public byte[] Data;
  }
}
