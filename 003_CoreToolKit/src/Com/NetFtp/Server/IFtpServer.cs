/*
 * Contract for a server started asynchronously on a port and stopped synchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Server
{
    public interface IFtpServer
    {
        Task StartAsync(int port, CancellationToken ct = default);
        void Stop();
    }
}
