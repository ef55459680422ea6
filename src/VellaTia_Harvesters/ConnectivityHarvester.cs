using System;
using System.Net.Sockets;

namespace VellaTia.Harvesters
{
    /// <summary>
    /// Gives "online" or "offline" by whether a connection to the device's address opens
    /// </summary>
    public class ConnectivityHarvester : Harvester
    {
        protected override string Harvest(string address, string fileName)
        {
            string[] hostAndPort = address.Split(':');
            using (var client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 80).Wait(RequestTimeout) ? "online" : "offline";
                }
                catch (Exception)
                {
                    return "offline";
                }
            }
        }
    }
}
