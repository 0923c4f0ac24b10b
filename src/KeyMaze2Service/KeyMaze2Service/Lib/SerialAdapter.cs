using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace SerialPort
{
    /// <summary>
    /// Réponse reçue de la montre : octets en hexa, chacun suivi d'un espace ("" si pas de réponse)
    /// </summary>
    public class EventReceiveCompleteEventArgs : EventArgs
    {
        public string Reponse { get; set; }
    }

    /// <summary>
    /// Dialogue avec la montre KeyMaze sur son port série.
    /// Trame envoyée : 02, longueur haute, longueur basse, données, checksum.
    /// Réponse : commande, longueur haute, longueur basse, données, checksum.
    /// </summary>
    public class SerialAdapter
    {
        #region Constantes

        /// <summary>
        /// Trame envoyée à chaque port pour trouver la montre (commande 0x85)
        /// </summary>
        private static readonly byte[] TRAME_DETECTION = { 0x02, 0x00, 0x01, 0x85, 0x84 };

        /// <summary>
        /// Vitesses essayées pour la détection (KeyMaze 300, KeyMaze 500)
        /// </summary>
        private static readonly int[] VITESSES_DETECTION = { 4800, 57600 };

        private const int TIMEOUT_DETECTION = 500;
        private const int TIMEOUT_REPONSE = 2000;

        #endregion

        #region Members

        private System.IO.Ports.SerialPort m_objPort;
        private bool m_blnDebugMode;

        public string ErrorNumber { get; private set; }
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// Levé une fois pour chaque réponse attendue après un Write
        /// </summary>
        public event EventHandler<EventReceiveCompleteEventArgs> EventReceiveComplete;

        #endregion

        #region Methods

        /// <summary>
        /// Cherche le premier port où une montre répond à la trame de détection ("" si aucun)
        /// </summary>
        public void GetKeymazePort(out string portName)
        {
            portName = "";
            foreach (string strPort in System.IO.Ports.SerialPort.GetPortNames())
                foreach (int intVitesse in VITESSES_DETECTION)
                {
                    try
                    {
                        using (System.IO.Ports.SerialPort objPort = Ouvrir(strPort, intVitesse, TIMEOUT_DETECTION))
                        {
                            Ecrire(objPort, TRAME_DETECTION);
                            if (LireReponse(objPort) != "")
                            {
                                portName = strPort;
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Port absent ou occupé : port suivant
                    }
                }
        }

        /// <summary>
        /// Ouvre le port de la montre à la vitesse donnée
        /// </summary>
        public bool Connect(int baudRate, bool debugMode)
        {
            m_blnDebugMode = debugMode;

            string strPort;
            GetKeymazePort(out strPort);
            if (strPort == "")
            {
                ErrorNumber = "ERR-001.001";
                return false;
            }

            try
            {
                m_objPort = Ouvrir(strPort, baudRate, TIMEOUT_REPONSE);
                return true;
            }
            catch (Exception ex)
            {
                ErrorNumber = "ERR-001.002";
                ErrorDescription = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Envoie une trame ; sa réponse est lue sur un thread à part et remise par EventReceiveComplete
        /// </summary>
        public void Write(byte[] data)
        {
            Ecrire(m_objPort, data);
            new Thread(RecevoirReponse) { IsBackground = true }.Start();
        }

        public void Close()
        {
            if (m_objPort != null)
                m_objPort.Close();
        }

        private void RecevoirReponse()
        {
            try
            {
                string strReponse = LireReponse(m_objPort);

                // Le workflow écrit sa trame avant de s'abonner : on attend son abonnement
                for (int i = 0; i < 100 && EventReceiveComplete == null; i++)
                    Thread.Sleep(10);

                EventHandler<EventReceiveCompleteEventArgs> evtReceiveComplete = EventReceiveComplete;
                if (evtReceiveComplete != null)
                    evtReceiveComplete(this, new EventReceiveCompleteEventArgs { Reponse = strReponse });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private System.IO.Ports.SerialPort Ouvrir(string p_strPort, int p_intVitesse, int p_intTimeout)
        {
            System.IO.Ports.SerialPort objPort = new System.IO.Ports.SerialPort(p_strPort, p_intVitesse, Parity.None, 8, StopBits.One);
            objPort.ReadTimeout = p_intTimeout;
            objPort.WriteTimeout = p_intTimeout;
            objPort.Open();
            objPort.DiscardInBuffer();
            return objPort;
        }

        private void Ecrire(System.IO.Ports.SerialPort p_objPort, byte[] p_tabTrame)
        {
            Tracer("--> ", p_tabTrame);
            p_objPort.Write(p_tabTrame, 0, p_tabTrame.Length);
        }

        /// <summary>
        /// Lit une réponse entière ; "" si elle n'arrive pas à temps ou si le port est fermé
        /// </summary>
        private string LireReponse(System.IO.Ports.SerialPort p_objPort)
        {
            try
            {
                // Commande, longueur haute, longueur basse, puis données et checksum
                byte[] tabEntete = Lire(p_objPort, 3);
                byte[] tabReponse = tabEntete.Concat(Lire(p_objPort, (tabEntete[1] << 8 | tabEntete[2]) + 1)).ToArray();
                Tracer("<-- ", tabReponse);
                return ToHex(tabReponse);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static byte[] Lire(System.IO.Ports.SerialPort p_objPort, int p_intTaille)
        {
            byte[] tabOctets = new byte[p_intTaille];
            for (int intLus = 0; intLus < p_intTaille; )
                intLus += p_objPort.Read(tabOctets, intLus, p_intTaille - intLus);
            return tabOctets;
        }

        private void Tracer(string p_strSens, byte[] p_tabTrame)
        {
            if (m_blnDebugMode)
                Console.WriteLine(p_strSens + ToHex(p_tabTrame));
        }

        private static string ToHex(byte[] p_tabOctets)
        {
            return string.Concat(p_tabOctets.Select(b => b.ToString("X2") + " "));
        }

        #endregion
    }
}
