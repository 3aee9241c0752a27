using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GallaTor.Common;

/// <summary>
/// Outils réseau.
/// </summary>
public static class Reseau
{
    private const int TimeOutMs = 3000;

    /// <summary>
    /// Vérifie qu'un serveur répond.
    /// </summary>
    /// <param name="server">"hôte" (ping) ou "hôte:port" (connexion TCP sur le port).</param>
    /// <returns>true si le serveur répond ; false sinon, sans lever d'exception.</returns>
    public static bool PingTest(string server)
    {
        try
        {
            int separator = server.LastIndexOf(':');
            if (separator < 0)
            {
                using var ping = new Ping();
                return ping.Send(server, TimeOutMs).Status == IPStatus.Success;
            }

            using var client = new TcpClient();
            return client.ConnectAsync(server[..separator], int.Parse(server[(separator + 1)..], System.Globalization.CultureInfo.InvariantCulture))
                .Wait(TimeOutMs) && client.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
