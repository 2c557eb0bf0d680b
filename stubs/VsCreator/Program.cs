// Stand-in for VS Creator (the vendor's vision simulator program), started as a program:
//   dotnet run --project stubs/VsCreator -- --images <folder> [--http-port 80] [--tcp-port 8502]
//     [--search-port 8503] [--drives <folder>]     (a bare first argument is taken as the image folder)
namespace VsCreator;

public static class Program
{
    public static int Main(string[] args)
    {
        string? images = null, drives = null;
        int http = 80, tcp = 8502, search = 8503;
        for (int i = 0; i < args.Length; i++)
        {
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--images": images = next; i++; break;
                case "--drives": drives = next; i++; break;
                case "--http-port" when int.TryParse(next, out http): i++; break;
                case "--tcp-port" when int.TryParse(next, out tcp): i++; break;
                case "--search-port" when int.TryParse(next, out search): i++; break;
                default:
                    if (images != null || args[i].StartsWith("--", StringComparison.Ordinal))
                        return Usage();
                    images = args[i];
                    break;
            }
        }
        if (images == null || !Directory.Exists(images))
            return Usage();
        using var host = VsCreatorHost.Start(tcp, http, images, search, drives);
        Console.WriteLine($"VsCreator stand-in: HTTP 127.0.0.1:{host.HttpPort}, TCP 127.0.0.1:{host.TcpPort}, search UDP 127.0.0.1:{search}, images {Path.GetFullPath(images)}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: VsCreator [--images] <image folder> [--http-port N] [--tcp-port N] [--search-port N] [--drives <folder>]");
        return 2;
    }
}
