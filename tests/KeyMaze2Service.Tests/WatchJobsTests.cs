/*
 * Tests the watch jobs of the running service over SOAP, each against a Python script that Montre
 * starts to answer on the serial port from a reply file. All tests share one service from
 * ServiceFixture, and the "Service" collection keeps them from running in parallel. Each service
 * call must sit inside the Montre using block, and Trace can only be read once that block has
 * disposed the script.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using Xunit;

namespace KeyMaze2Service.Tests
{
    /// <summary>
    /// Travaux de la montre, appelés en SOAP sur le service démarré, avec la montre de remplacement
    /// </summary>
    [Collection("Service")]
    public class WatchJobsTests
    {
        private readonly IService m_objService;

        public WatchJobsTests(ServiceFixture fixture)
        {
            m_objService = fixture.Service;
        }

        [Fact]
        public void GetPortCOMName_finds_the_watch_port()
        {
            using (Montre objMontre = new Montre("keymaze300.txt"))
                Assert.Equal("/dev/ttyUSB0", m_objService.getPortCOMName());
        }

        [Fact]
        public void Without_a_watch_no_port_and_the_download_faults()
        {
            // No Montre is started here, so no port is found and the download faults with
            // ERR-001.001.
            Assert.Equal("", m_objService.getPortCOMName());
            FaultException objFault = Assert.ThrowsAny<FaultException>(() => m_objService.getMontrePerformances("KeyMaze300", false, false));
            Assert.Equal("ERR-001.001", objFault.Message);
        }

        [Fact]
        public void KeyMaze300_gives_the_0x80_reply_and_the_0x81_replies_up_to_the_end_frame()
        {
            using (Montre objMontre = new Montre("keymaze300.txt"))
                Assert.Equal("80 00 03 01 02 03 03 81 00 02 0A 0B 03 81 00 02 0C 0D 03 "
                    + "80 00 14 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 14 ",
                    m_objService.getMontrePerformances("KeyMaze300", false, true));
        }

        [Fact]
        public void KeyMaze500_asks_the_sessions_by_their_counts_and_gives_the_0x81_replies()
        {
            // Held in a variable outside the using so that Trace, filled by Dispose, can still be
            // read afterwards.
            Montre objMontre = new Montre("keymaze500.txt");
            using (objMontre)
                Assert.Equal("81 00 02 01 02 01 81 00 02 03 04 05 8A 00 00 00 ",
                    m_objService.getMontrePerformances("KeyMaze500", false, false));

            // Une séance de 0x0C temps et 0x10 marqueurs
            Assert.Contains("02 00 05 80 00 01 0C 10 98", objMontre.Trace);
        }

        [Fact]
        public void Waypoints_are_read_and_the_progress_is_their_length()
        {
            string strWaypoints;
            using (Montre objMontre = new Montre("keymaze300.txt"))
                strWaypoints = m_objService.getMontrePerformances("KeyMaze300", true, false);

            Assert.Equal("77 00 03 57 50 31 35 ", strWaypoints);
            // Progress is read after the job ends and must equal the string length, 21 here (seven
            // bytes at three characters each).
            Assert.Equal(strWaypoints.Length, m_objService.getProgressMontrePerformances());
        }

        /// <summary>
        /// stubs/watch/keymaze.py sur /dev/ttyUSB0, arrêtée (SIGTERM) à la fin
        /// </summary>
        private class Montre : System.IDisposable
        {
            private readonly Process m_objProcess;

            public string Trace { get; private set; }

            public Montre(string p_strReponses)
            {
                string strDossier = Path.Combine(ServiceFixture.Dossier, "watch");
                // The working directory lets the script find the reply file by its bare name; -u
                // unbuffers its output so the ready line arrives at once.
                m_objProcess = Process.Start(new ProcessStartInfo("python3", "-u keymaze.py " + p_strReponses)
                {
                    WorkingDirectory = strDossier,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                });
                // Prête quand elle l'a dit
                m_objProcess.StandardOutput.ReadLine();
            }

            public void Dispose()
            {
                // kill without a signal sends SIGTERM; only kill itself is awaited here.
                Process.Start("kill", m_objProcess.Id.ToString()).WaitForExit();
                // Reads everything the script printed after the ready line, up to the end of its
                // output.
                Trace = m_objProcess.StandardOutput.ReadToEnd();
                m_objProcess.WaitForExit();
            }
        }
    }
}
