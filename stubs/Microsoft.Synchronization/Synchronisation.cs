// Stand-in für Microsoft Sync Framework 2.1 (Microsoft.Synchronization): nur die Typen und
// Member, die DatenbankReplikation aufruft. Keine Änderungsverfolgung; Synchronize öffnet und
// schließt nur die Verbindungen der beiden Provider.
using System;
using System.Data.SqlClient;

namespace Microsoft.Synchronization
{
    public enum SyncDirectionOrder
    {
        Upload,
        Download,
        UploadAndDownload,
        DownloadAndUpload
    }

    /// <summary>
    /// Basistyp der Provider, die der SyncOrchestrator verbindet
    /// </summary>
    public abstract class SyncProvider
    {
        internal abstract SqlConnection Verbindung { get; }
    }

    public class SyncOperationStatistics
    {
    }

    public class SyncOrchestrator
    {
        public SyncProvider LocalProvider { get; set; }
        public SyncProvider RemoteProvider { get; set; }
        public SyncDirectionOrder Direction { get; set; }

        /// <summary>
        /// Öffnet und schließt die Verbindung beider Provider, so dass eine nicht erreichbare Datenbank hier scheitert
        /// </summary>
        public SyncOperationStatistics Synchronize()
        {
            Verbinden(LocalProvider.Verbindung);
            Verbinden(RemoteProvider.Verbindung);
            return new SyncOperationStatistics();
        }

        /// <summary>
        /// Monos SqlClient nimmt als Connect Timeout höchstens int.MaxValue Millisekunden an und versucht es
        /// sonst bis zum Ablauf erneut; deshalb wird eine Kopie der Verbindung mit so begrenztem Timeout geöffnet.
        /// </summary>
        internal static void Verbinden(SqlConnection verbindung)
        {
            var builder = new SqlConnectionStringBuilder(verbindung.ConnectionString);
            builder.ConnectTimeout = Math.Min(builder.ConnectTimeout, int.MaxValue / 1000);
            using (var kopie = new SqlConnection(builder.ConnectionString))
            {
                kopie.Open();
            }
        }
    }
}
