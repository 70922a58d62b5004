using System;
using System.ComponentModel;
using V3_Klassensammlung.Dienste;
using System.ServiceProcess;
using System.Threading;

namespace V3ServiceUpdater
{
    /// <summary>
    /// Windows service that runs the update of every managed service on a background thread every
    /// four hours.
    /// </summary>
    public class V3ServiceUpdater : ServiceBase
    {
        private Thread _ExecuteThread;
        // Der Komponenten-Designer benötigt diese Variable.
        private System.ComponentModel.IContainer components = null;

        public V3ServiceUpdater()
        {
            // Dieser Aufruf ist für den Komponenten-Designer erforderlich.
            InitializeComponent();
        }

        /// <summary>
        /// Legen Sie hier Code zum Starten des Dienstes fest. Fügen Sie dem Thread Code hinzu, 
        /// um die Dienstfunktionalität zu starten.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Zeitgesteuerten Prozess als Thread an den Start anhalten
            _ExecuteThread = new Thread(Execute);
            // OnStart must return quickly to the service controller, so the endless update loop
            // runs on its own thread.
            _ExecuteThread.Start();
        }

        /// <summary>
        /// Methode zum Debuggen im Forms Projekt mit InteliDebugger
        /// </summary>
        public void OnDebug()
        {
            // OnStart ignores its arguments, so passing null is allowed here.
            OnStart(null);
        }

        /// <summary>
        /// Methode um den Prcess auszuführen
        /// </summary>
        public void Execute()
        {
            // This loop never exits by itself; it ends only when OnStop aborts the thread.
            while (true)
            {
                // A new DiensteVerwalten is created for each cycle and disposed before the
                // four-hour wait.
                using (var _DiensteVerwalten = new DiensteVerwalten())
                {
                    // Each enum value is updated once per cycle, in declaration order, and its
                    // result is logged as "name : message".
                    foreach (enumKSDienstnamen _Dienstname in Enum.GetValues(typeof(enumKSDienstnamen)))
                    {
                        string _ErrMsg = _DiensteVerwalten.DienstUpdaten(_Dienstname);
                        _DiensteVerwalten.LogSchreiben(_Dienstname.ToString() + " : " + _ErrMsg);
                    }
                }
                // 4 Stunden warten
                Thread.Sleep(4 * 1000 * 3600);
            }
        }

        /// <summary>
        /// Legen Sie hier Code zum Durchführen der Herunterfahren notwendig sind in Anspruch 
        /// fest, um Dienstabsturz zu verhindern.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // Abort raises a ThreadAbortException inside Execute, even during Sleep; any
                // exception from this call is ignored so stopping still completes.
                _ExecuteThread.Abort();
            }
            catch (Exception) { }
        }

        /// <summary> 
        /// Die verwendeten Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }

    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new V3ServiceUpdater());
        }
    }
}
