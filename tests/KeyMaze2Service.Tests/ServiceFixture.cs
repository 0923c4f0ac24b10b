/*
 * Starts the service as an outside process and waits until it answers SOAP calls. It makes a fresh
 * copy of the database for it to use. A local HTTP listener catches the error reports the service
 * posts, by pointing http_proxy at it. xUnit builds the fixture once for the "Service" collection,
 * and Dispose kills the process and stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace KeyMaze2Service.Tests
{
    /// <summary>
    /// Démarre KeyMaze2Service.exe comme le README (mono, LANG=fr_FR.UTF-8, cale du port série),
    /// sur une copie neuve de la base (KeymazeTest.mdb), et reçoit ses rapports d'erreur.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Test output folder: the executable, Keymaze.mdb and ptyshim.so are expected there, and
        /// the service's working directory is set to it.
        /// </summary>
        public static readonly string Dossier = AppDomain.CurrentDomain.BaseDirectory;

        public IService Service { get; private set; }

        /// <summary>
        /// Requêtes reçues par le proxy local : URL puis corps
        /// </summary>
        public BlockingCollection<string[]> Rapports { get; private set; }

        private readonly Process m_objProcess;
        private readonly HttpListener m_objProxy;

        public ServiceFixture()
        {
            // Overwriting resets KeymazeTest.mdb to the contents of Keymaze.mdb on every run.
            File.Copy(Path.Combine(Dossier, "Keymaze.mdb"), Path.Combine(Dossier, "KeymazeTest.mdb"), true);

            int intPort = PortLibre();
            Rapports = new BlockingCollection<string[]>();
            m_objProxy = new HttpListener();
            // The wildcard host accepts proxied requests whatever host their absolute URL names.
            m_objProxy.Prefixes.Add("http://*:" + intPort + "/");
            m_objProxy.Start();
            new Thread(Proxy) { IsBackground = true }.Start();

            ProcessStartInfo objInfo = new ProcessStartInfo("mono", "KeyMaze2Service.exe")
            {
                WorkingDirectory = Dossier,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            objInfo.EnvironmentVariables["LANG"] = "fr_FR.UTF-8";
            objInfo.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Dossier, "ptyshim.so");
            // Outgoing HTTP from the service, including error reports, goes to the local listener
            // instead of the network.
            objInfo.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + intPort + "/";
            m_objProcess = Process.Start(objInfo);
            // Standard input is redirected and closed at once, so the service gets end of input.
            m_objProcess.StandardInput.Close();

            BasicHttpBinding objBinding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            Service = new ChannelFactory<IService>(objBinding, "http://localhost:8733/Service.svc").CreateChannel();
            // Retries every 500 ms while the service starts. After 60 failed tries (about 30
            // seconds), or once the process has exited, the filter no longer matches and the
            // CommunicationException fails the fixture.
            for (int i = 0; ; i++)
            {
                try
                {
                    Service.getDataBase();
                    break;
                }
                catch (CommunicationException) when (i < 60 && !m_objProcess.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private void Proxy()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives; after Close in Dispose it throws, which ends
                    // the loop through the catch below.
                    HttpListenerContext objContext = m_objProxy.GetContext();
                    using (StreamReader objReader = new StreamReader(objContext.Request.InputStream))
                        Rapports.Add(new[] { objContext.Request.Url.ToString(), objReader.ReadToEnd() });
                    // Closing the response sends an empty reply, so the service's post completes.
                    objContext.Response.Close();
                }
            }
            catch (Exception)
            {
                // Proxy fermé à la fin des tests
            }
        }

        /// <summary>
        /// Port 0 makes the system pick a free loopback port, which is read back and released for
        /// HttpListener to use.
        /// </summary>
        private static int PortLibre()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int intPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return intPort;
        }

        public void Dispose()
        {
            // The process is killed and awaited before the proxy closes, so the proxy stays up for
            // as long as the service is running.
            m_objProcess.Kill();
            m_objProcess.WaitForExit();
            m_objProxy.Close();
        }
    }

    /// <summary>
    /// Links ServiceFixture to the "Service" collection, so one instance is shared by every test
    /// class marked with that name.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
