/*
 * Offers static network checks. Ping checks a dotted IPv4 string with IsIP, sends one echo request
 * and keeps the reply in LastPingResult. IsPortOpen tries a TCP connect with a one-second limit.
 * Failures come back as false, except an invalid address passed to Ping, which throws.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CoreToolKit.Network
{
    public static class NetworkTools
    {
        /// <summary>
        /// Holds the reply of the last Send that returned, and every caller shares it because the
        /// class is static. It stays unchanged when a ping throws.
        /// </summary>
        public static PingReply LastPingResult { get; private set; }

        /// <summary>
        /// Effectue un ping vers une adresse IP spécifiée.
        /// </summary>
        /// <param name="ip">Adresse IP à pinger</param>
        /// <returns>True si la réponse est OK, False sinon</returns>
        public static bool Ping(string ip)
        {
            using (Ping pinger = new Ping())
            {
                // The address check sits outside the try, so an invalid string reaches the caller
                // as ArgumentException instead of being turned into false.
                if (!IsIP(ip))
                {
                    throw new ArgumentException("L'adresse IP spécifiée n'est pas valide.");
                }
                try
                {
                    PingReply reply = pinger.Send(ip, 1000); // Timeout de 1000 ms
                    LastPingResult = reply;
                    // A reply that is not Success, such as a timeout, still updates LastPingResult
                    // before false is returned.
                    return reply.Status == IPStatus.Success;

                }
                catch (PingException e)
                {
                    Console.WriteLine("Erreur lors de l'exécution du ping : " + e.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erreur inattendue : " + ex.Message);
                    return false;
                }
            }
        }

        public static bool IsIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            string[] parts = ip.Split('.');

            if (parts.Length != 4)
                return false;

            foreach (string part in parts)
            {
                if (!int.TryParse(part, out int value))
                    return false;

                if (value < 0 || value > 255)
                    return false;
            }

            return true;
        }

        public static bool IsPortOpen(string ip, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(ip, port, null, null);
                    // Waits at most one second. On timeout it returns false, and disposing the
                    // client drops the pending connect.
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                    if (!success)
                        return false;

                    // EndConnect rethrows any connection error, such as a refusal, and the catch
                    // below turns it into false.
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
