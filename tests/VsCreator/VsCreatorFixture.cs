using System.IO;
using System.Net;
using System.Net.Sockets;
using VsCreator;

namespace Program.Tests.VsCreator;

/// <summary>
/// One in-process VS Creator stand-in for every test of the "VsCreator" collection: TCP door on
/// 127.0.0.1:8502 (the SDK's fixed port), device search on UDP 8503, HTTP door on a free port, and a
/// folder of three small BMP images that it inspects in turn.
/// </summary>
public sealed class VsCreatorFixture : IDisposable
{
    public VsCreatorFixture()
    {
        ImageFolder = Directory.CreateTempSubdirectory("VsCreator-images-").FullName;
        for (int i = 0; i < 3; i++)
            File.WriteAllBytes(Path.Combine(ImageFolder, $"image{i}.bmp"), Bitmap(8, 4, (byte)(40 + 90 * i)));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Host = VsCreatorHost.Start(8502, httpPort, ImageFolder);
    }

    public VsCreatorHost.Host Host { get; }

    public string ImageFolder { get; }

    /// <summary>A 24-bit BMP of one grey level.</summary>
    static byte[] Bitmap(int width, int height, byte grey)
    {
        int row = (width * 3 + 3) / 4 * 4;
        var bytes = new byte[54 + row * height];
        bytes[0] = (byte)'B';
        bytes[1] = (byte)'M';
        BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 2);
        BitConverter.GetBytes(54).CopyTo(bytes, 10);
        BitConverter.GetBytes(40).CopyTo(bytes, 14);
        BitConverter.GetBytes(width).CopyTo(bytes, 18);
        BitConverter.GetBytes(height).CopyTo(bytes, 22);
        BitConverter.GetBytes((short)1).CopyTo(bytes, 26);
        BitConverter.GetBytes((short)24).CopyTo(bytes, 28);
        Array.Fill(bytes, grey, 54, bytes.Length - 54);
        return bytes;
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(ImageFolder, true);
    }
}

[CollectionDefinition("VsCreator")]
public sealed class VsCreatorCollection : ICollectionFixture<VsCreatorFixture>
{
}
