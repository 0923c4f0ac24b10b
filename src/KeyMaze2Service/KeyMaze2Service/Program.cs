using System;
using System.ServiceModel;
using System.Threading;

namespace KeyMaze2Service
{
    /// <summary>
    /// Hébergement du service (adresses et liaisons dans App.config)
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ServiceHost host = new ServiceHost(typeof(Service));
            host.Open();
            foreach (var endpoint in host.Description.Endpoints)
                Console.WriteLine("KeyMaze2Service en service sur " + endpoint.Address);

            // Sert jusqu'à l'arrêt du processus (pas de lecture de la console, qui peut être absente)
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
