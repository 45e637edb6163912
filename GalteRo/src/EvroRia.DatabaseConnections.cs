/*
 * Manages the class's static SQLite connections, grouped by database area: apps, Azure AD,
 * certificates, core, DNS and NAC. Each Open method creates a connection from its area's
 * connection string only when the field is null, and opens it only when it is not already open, so
 * repeated calls reuse the existing objects. Within one area, several fields share one connection
 * string, which gives independent connections to the same database, such as one for reads and one
 * named for updates. The Close methods close only connections that exist and are open.
 * CloseAllDatabaseConnections runs every area's close step together with the close methods of
 * other database classes.
 */
using System;
using System.Data;
using System.Data.SQLite;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Open Database Connections
        /// </summary>
        public static void OpenAppsDatabaseConnections()
        {
            // Any exception from creating or opening a connection is logged and swallowed. The
            // remaining connections in the sequence are then skipped and stay null or closed, and
            // callers get no signal, so they must check State themselves.
            try
            {
                // A connection closed by CloseAppsConnections keeps its non-null field, so this
                // step reopens the same object instead of building a new one.
                if (AppsHashSQLConnection == null) AppsHashSQLConnection = new SQLiteConnection(AppsConnectionString);
                if (AppsHashSQLConnection.State != ConnectionState.Open) AppsHashSQLConnection.Open();
                // All four apps connections use AppsConnectionString but are separate
                // SQLiteConnection objects, so each keeps its own open state and command context.
                if (AppsFilesSQLConnection == null) AppsFilesSQLConnection = new SQLiteConnection(AppsConnectionString);
                if (AppsFilesSQLConnection.State != ConnectionState.Open) AppsFilesSQLConnection.Open();
                if (AppsFilesSQLConnectionUpdate == null)
                    AppsFilesSQLConnectionUpdate = new SQLiteConnection(AppsConnectionString);
                if (AppsFilesSQLConnectionUpdate.State != ConnectionState.Open) AppsFilesSQLConnectionUpdate.Open();
                if (AppsVersionSQLConnection == null)
                    AppsVersionSQLConnection = new SQLiteConnection(AppsConnectionString);
                if (AppsVersionSQLConnection.State != ConnectionState.Open) AppsVersionSQLConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Applies the same lazy create-then-open pattern to three connections that share
        /// AzureADConnectionString. A failure partway through leaves the earlier connections open
        /// and the later ones untouched.
        /// </summary>
        public static void OpenAzureADDatabaseConnections()
        {
            try
            {
                if (AzureADGroupSQLConnection == null)
                    AzureADGroupSQLConnection = new SQLiteConnection(AzureADConnectionString);
                if (AzureADGroupSQLConnection.State != ConnectionState.Open) AzureADGroupSQLConnection.Open();
                if (AzureADGroupSQLUpdateConnection == null)
                    AzureADGroupSQLUpdateConnection = new SQLiteConnection(AzureADConnectionString);
                if (AzureADGroupSQLUpdateConnection.State != ConnectionState.Open)
                    AzureADGroupSQLUpdateConnection.Open();
                if (AzureADVersionSQLConnection == null)
                    AzureADVersionSQLConnection = new SQLiteConnection(AzureADConnectionString);
                if (AzureADVersionSQLConnection.State != ConnectionState.Open) AzureADVersionSQLConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Opens a read connection and an update connection, both on CertConnectionString, in that
        /// order.
        /// </summary>
        public static void OpenCertDatabaseConnections()
        {
            try
            {
                if (CertSQLConnection == null) CertSQLConnection = new SQLiteConnection(CertConnectionString);
                if (CertSQLConnection.State != ConnectionState.Open) CertSQLConnection.Open();
                if (CertSQLUpdateConnection == null) CertSQLUpdateConnection = new SQLiteConnection(CertConnectionString);
                if (CertSQLUpdateConnection.State != ConnectionState.Open) CertSQLUpdateConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The core area has a single connection, so nothing here is split between reading and
        /// updating.
        /// </summary>
        public static void OpenCoreDatabaseConnections()
        {
            try
            {
                if (CoreSQLConnection == null) CoreSQLConnection = new SQLiteConnection(CoreConnectionString);
                if (CoreSQLConnection.State != ConnectionState.Open) CoreSQLConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Opens the DNS pair in the same order and with the same failure handling as the
        /// certificate pair.
        /// </summary>
        public static void OpenDNSDatabaseConnections()
        {
            try
            {
                if (DNSSQLConnection == null) DNSSQLConnection = new SQLiteConnection(DNSConnectionString);
                if (DNSSQLConnection.State != ConnectionState.Open) DNSSQLConnection.Open();
                if (DNSSQLUpdateConnection == null) DNSSQLUpdateConnection = new SQLiteConnection(DNSConnectionString);
                if (DNSSQLUpdateConnection.State != ConnectionState.Open) DNSSQLUpdateConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Opens the NAC pair. If the first Open throws, the update connection is never created.
        /// </summary>
        public static void OpenNACDatabaseConnections()
        {
            try
            {
                if (NACSQLConnection == null) NACSQLConnection = new SQLiteConnection(NACConnectionString);
                if (NACSQLConnection.State != ConnectionState.Open) NACSQLConnection.Open();
                if (NACSQLUpdateConnection == null) NACSQLUpdateConnection = new SQLiteConnection(NACConnectionString);
                if (NACSQLUpdateConnection.State != ConnectionState.Open) NACSQLUpdateConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Close All Database Connections
        /// </summary>
        public static void CloseAllDatabaseConnections()
        {
            // Nothing here catches exceptions, so an exception from any one close call stops every
            // call after it, and those connections stay open.
            CloseAppsConnections();
            CloseAzureADDatabaseConnections();
            CloseCertConnections();
            CloseCoreConnections();
            CloseDNSConnections();
            FileInfoDb.CloseDatabaseConnections();
            FileInstallDb.CloseDatabaseConnections();
            CloseNACConnections();
            OpsDB.CloseDatabaseConnections();
            DeniedActionQueue.CloseDeniedActionQueueConnections();
        }

        /// <summary>
        /// Close Apps Database Connections
        /// </summary>
        public static void CloseAppsConnections()
        {
            // Only connections in the Open state are closed; one in any other state, such as
            // Broken, is left as it is. The fields are never set to null, so a later
            // OpenAppsDatabaseConnections call reopens these same objects.
            if (AppsHashSQLConnection != null && AppsHashSQLConnection.State == ConnectionState.Open)
            {
                AppsHashSQLConnection.Close();
            }

            if (AppsFilesSQLConnection != null && AppsFilesSQLConnection.State == ConnectionState.Open)
            {
                AppsFilesSQLConnection.Close();
            }

            if (AppsFilesSQLConnectionUpdate != null && AppsFilesSQLConnectionUpdate.State == ConnectionState.Open)
            {
                AppsFilesSQLConnectionUpdate.Close();
            }

            if (AppsVersionSQLConnection != null && AppsVersionSQLConnection.State == ConnectionState.Open)
            {
                AppsVersionSQLConnection.Close();
            }
        }

        /// <summary>
        /// Closes the three Azure AD connections in the same order they are opened. Unlike the open
        /// method, this has no try/catch, so an exception from Close reaches the caller.
        /// </summary>
        public static void CloseAzureADDatabaseConnections()
        {
            if (AzureADGroupSQLConnection != null && AzureADGroupSQLConnection.State == ConnectionState.Open)
            {
                AzureADGroupSQLConnection.Close();
            }

            if (AzureADGroupSQLUpdateConnection != null && AzureADGroupSQLUpdateConnection.State == ConnectionState.Open)
            {
                AzureADGroupSQLUpdateConnection.Close();
            }

            if (AzureADVersionSQLConnection != null && AzureADVersionSQLConnection.State == ConnectionState.Open)
            {
                AzureADVersionSQLConnection.Close();
            }
        }
    }
}
