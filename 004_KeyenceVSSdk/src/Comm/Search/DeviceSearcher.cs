using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Keyence.VSSdk.Comm.Search.Data;
using Newtonsoft.Json.Linq;

namespace Keyence.VSSdk.Comm.Search
{
    /// <summary>
    /// Finds devices over UDP. One datagram {"command":"search"} goes to the search endpoint, and
    /// every device answers to the sender with {"model":…,"name":…,"mac":…}; the answer's source
    /// address is the device's address. Answers are collected until the condition's timeout.
    /// The endpoint is broadcast on port 8503 unless VSSDK_SEARCH_ENDPOINT ("address:port") names
    /// another one.
    /// </summary>
    internal class DeviceSearcher : IDeviceSearcher
    {
        internal const string EndpointVariable = "VSSDK_SEARCH_ENDPOINT";
        private static readonly IPEndPoint DefaultEndpoint = new IPEndPoint(IPAddress.Broadcast, 8503);
        private static readonly byte[] SearchRequest = Encoding.UTF8.GetBytes("{\"command\":\"search\"}");

        public SearchDeviceStatus Search(DeviceSearchCondition condition, out List<FoundDeviceInfo> foundDevices)
        {
            foundDevices = new List<FoundDeviceInfo>();
            try
            {
                var endpointText = Environment.GetEnvironmentVariable(EndpointVariable);
                var endpoint = string.IsNullOrEmpty(endpointText) ? DefaultEndpoint : IPEndPoint.Parse(endpointText);
                using var client = new UdpClient(endpoint.AddressFamily) { EnableBroadcast = true };
                client.Send(SearchRequest, SearchRequest.Length, endpoint);

                var elapsed = Stopwatch.StartNew();
                while (elapsed.Elapsed < condition.Timeout)
                {
                    client.Client.ReceiveTimeout = Math.Max(1, (int)(condition.Timeout - elapsed.Elapsed).TotalMilliseconds);
                    IPEndPoint sender = null;
                    byte[] answer;
                    try
                    {
                        answer = client.Receive(ref sender);
                    }
                    catch (SocketException)
                    {
                        break;
                    }

                    var found = Parse(sender.Address, answer);
                    if (found != null && !foundDevices.Exists(d => d.IPAddress.Equals(found.IPAddress)))
                    {
                        foundDevices.Add(found);
                    }
                }
                return SearchDeviceStatus.Success;
            }
            catch (Exception)
            {
                return SearchDeviceStatus.Failed;
            }
        }

        /// <summary>
        /// Null for a datagram that is not a JSON object.
        /// </summary>
        internal static FoundDeviceInfo Parse(IPAddress address, byte[] answer)
        {
            try
            {
                var json = JObject.Parse(Encoding.UTF8.GetString(answer));
                var mac = json["mac"]?.Value<string>();
                return new FoundDeviceInfo(
                    address,
                    json["model"]?.Value<string>(),
                    json["name"]?.Value<string>(),
                    mac == null ? null : new MACAddress(mac));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
