/*
 * Windows Installer custom actions that fill installer session properties and prepare the SQL
 * Server database for the installed application. GenerateClientID and GetSystemParameters record a
 * new GUID, the installing account and the OS version. CheckDBConnection tests the server and a
 * fixed-name database, and reports the outcome only through properties. The CreateDB action passes
 * the SQL properties and DEFAULTUSER, which GetSystemParameters must set first, to a helper that
 * runs two embedded scripts through ExecuteSQLBatch. For uninstall, ReadConfigValues fills the
 * server and IIS properties from the web.config under INSTALLDIR.
 */
using System;
using System.Security;
using Microsoft.Deployment.WindowsInstaller;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.DirectoryServices;
using System.Xml;
using System.Security.Permissions;

namespace TorreRio
{
    /// <summary>
    /// Every member is static; the installer and the helpers share state only through Session
    /// properties and their parameters.
    /// </summary>
    public class CustomActions
    {

        #region IIS_INSTALL
        #region Public Functions


        /// <summary>
        /// Used to generate a client id.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult GenerateClientID(Session session)
        {
            // A failure is only logged, so CLIENTID keeps whatever value it had before.
            try
            {
                // Each run stores a fresh GUID in its default hyphenated 36-character text form.
                session["CLIENTID"] = System.Guid.NewGuid().ToString();
            }
            catch (Exception e)
            {
                session.Log("Could not get system parameters. Error:\n" + e.Message);
            }
            // The action reports Success even when the GUID could not be stored, so the install
            // carries on.
            return ActionResult.Success;
        }




        /// <summary>
        /// Used to get system informations (user used for install, OS version, etc...)
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult GetSystemParameters(Session session)
        {
            try
            {
                session["DEFAULTUSER"] = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // Version 6.1, for example, stores "6" here and "1" in OSMinorVersion.
                session["OSMajorVersion"] = System.Environment.OSVersion.Version.Major.ToString();
                session["OSMinorVersion"] = System.Environment.OSVersion.Version.Minor.ToString();

                // The whole version is compared, so 6.1 (Windows 7) and every later one, 10.0 too,
                // give "1".
                if (System.Environment.OSVersion.Version >= new Version(6, 1))
                {
                    session["CAN_ENABLE_IIS_AUTOMATICALLY"] = "1";
                }
                else
                {
                    session["CAN_ENABLE_IIS_AUTOMATICALLY"] = "0";
                }


                // At most one OSVersion value is set; 6.2 and every later version, 10.0 too, give
                // W8OrHigher, and any other version, such as 6.0, leaves the property untouched.
                if (System.Environment.OSVersion.Version.Major == 5)
                {
                    session["OSVersion"] = "XP_OrServer2003";
                }
                if (System.Environment.OSVersion.Version.Major == 6 && System.Environment.OSVersion.Version.Minor == 1)
                {
                    session["OSVersion"] = "W7_Or_Server2008R2";
                }
                if (System.Environment.OSVersion.Version >= new Version(6, 2))
                {
                    session["OSVersion"] = "W8OrHigher";
                }

            }
            catch (Exception ex)
            {
                // Properties assigned before the exception keep their values, and the action still
                // returns Success.
                session.Log("Could not get system parameters. Error:\n" + ex.Message);
            }




            return ActionResult.Success;
        }







        /// <summary>
        /// Check SQL connectivity and if database already exists
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult CheckDBConnection(Session session)
        {

            // These are created before the try so that the finally block can reach the connection;
            // closing a connection that never opened does nothing.
            SqlConnection sqlCnn = new SqlConnection();
            SqlCommand sqlCmd = new SqlCommand();
            session.Log("Entered CheckDBConnection");

            try
            {
                // Only the exact value "1" selects Windows authentication, and any other value,
                // empty included, uses the SQL login properties.
                if (session["INTEGRATEDSECURITY"] == "1")
                {
                    // The connection targets master because the application database may not exist
                    // yet.
                    sqlCnn.ConnectionString = "Data Source=" + session["SQLSERVERNAME"] + ";Initial Catalog=master;Integrated Security=SSPI;";
                }
                else
                {
                    sqlCnn.ConnectionString = "Data Source=" + session["SQLSERVERNAME"] + ";Initial Catalog=master;User Id=" + session["SQLUSERNAME"] + ";Password=" + session["SQLPASSWORD"] + ";";
                }


                // If the server cannot be reached, the exception goes to the catch, which sets
                // COULD_NOT_CONNECT.
                sqlCnn.Open();
                sqlCmd.Connection = sqlCnn;

                sqlCmd.CommandType = System.Data.CommandType.Text;

                // The query returns exactly one row whose Exist column holds 1 or 0.
                sqlCmd.CommandText = "IF db_id('SQLSpreads25') IS NOT NULL SELECT 1 AS Exist ELSE SELECT 0 AS Exist";


                SqlDataReader dr = sqlCmd.ExecuteReader();

                if (dr.Read())
                {
                    if (dr["Exist"].ToString() == "1")
                    {
                        string strErrorMessage = "The database SQLSpreads25 already exists, trying to use existing database.";
                        // In this branch DB_PERMISSSIONS is not assigned, so it keeps its earlier
                        // value.
                        session["CHECKDB_VALUE"] = "DB_EXISTS";
                        session["CHECKDB_ERROR_MESSAGE"] = strErrorMessage;
                    }
                    else
                    {
                        session["CHECKDB_VALUE"] = "NO_DB_EXISTS";

                        // The first reader must be closed before the same connection can run the
                        // permission query.
                        dr.Close();
                        // The result is 1 only when the login holds both the server-wide ALTER ANY
                        // LOGIN and the CREATE DATABASE permission; otherwise it is 0.
                        sqlCmd.CommandText = "SELECT CASE WHEN HAS_PERMS_BY_NAME(null, null, 'ALTER ANY LOGIN') = 1 AND HAS_PERMS_BY_NAME(null, 'DATABASE', 'CREATE DATABASE') = 1 THEN 1 ELSE 0 END AS Result";
                        dr = sqlCmd.ExecuteReader();


                        if (dr.Read())
                        {
                            if (dr["Result"].ToString() == "0")
                            {
                                session["DB_PERMISSSIONS"] = "NOK";
                            }
                            else
                            {
                                session["DB_PERMISSSIONS"] = "OK";
                            }
                        }

                    }
                }



            }
            catch (Exception ex)
            {
                // This also catches failures of the permission query, in which case NO_DB_EXISTS
                // is overwritten with COULD_NOT_CONNECT.
                session["CHECKDB_ERROR_MESSAGE"] = "Could not connect to the SQL Server. Error: " + ex.Message;
                session["CHECKDB_VALUE"] = "COULD_NOT_CONNECT";
            }
            finally
            {
                sqlCnn.Close();
            }

            // The action returns Success on every path, so the outcome is found only in
            // CHECKDB_VALUE and CHECKDB_ERROR_MESSAGE.
            return ActionResult.Success;
        }




        /// <summary>
        /// Creates the database
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult CreateDB(Session session)
        {

            try
            {

                bool bUseIntegratedSec = false;
                string strErrorMessage = "";

                if (session["INTEGRATEDSECURITY"] == "1")
                {
                    bUseIntegratedSec = true;
                }
                else
                {
                    bUseIntegratedSec = false;
                }



                // The log line records the server and user name but leaves out the password.
                session.Log("Entered CreateDB: bUseIntegratedSec " + bUseIntegratedSec.ToString() + ", strServerName " + session["SQLSERVERNAME"] + ", strUserName " + session["SQLUSERNAME"]);




                // If DEFAULTUSER holds no backslash, the helper's Substring throws and the catch
                // below turns that into Failure.
                if (CreateDB(session["LICENSEKEY_PROPERTY"], bUseIntegratedSec, session["SQLSERVERNAME"], session["SQLUSERNAME"], session["SQLPASSWORD"], session["DEFAULTUSER"], ref strErrorMessage))
                {
                    session.Log("CreateDB succeded");
                    return ActionResult.Success;
                }
                else
                {
                    // The message is the ErrorMessage column returned by the failing script, or
                    // stays empty.
                    session.Log("CreateDB Failed. Error: " + strErrorMessage);
                    return ActionResult.Failure;
                }



            }
            catch (Exception ex)
            {
                // The method name is read through reflection so the log names this action.
                session.Log("An exception occured in " + MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return ActionResult.Failure;
            }



        }



        /// <summary>
        /// Parse config file to get IIS settings in case of an uninstall
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult ReadConfigValues(Session session)
        {
            try
            {

                string strInstalldir = session["INSTALLDIR"];
                string DBCONN = "";
                string IIS_PORT = "";
                string IIS_IP = "";
                string IIS_HEADER = "";


                // Values that are missing from web.config stay as empty strings.
                ReadConfigValues(strInstalldir, ref DBCONN, ref IIS_PORT, ref IIS_IP, ref IIS_HEADER);

                // For "Data Source=SRV1;Initial Catalog=DB" this yields "SRV1"; it depends on the
                // server being the first pair, and an empty string makes the index throw, so the
                // action returns Failure.
                string strServerName = DBCONN.Split(';')[0].Split('=')[1];
                string strDatabaseName = DBCONN.Split(';')[1].Split('=')[1];

                session["SQLSERVERNAME"] = strServerName;
                session["IIS_PORT"] = IIS_PORT;
                session["IIS_IP"] = IIS_IP;
                session["IIS_HEADER"] = IIS_HEADER;

                // Only the server and the three IIS values are copied back into the session.
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("An exception occured in " + MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return ActionResult.Failure;
            }

        }













        #endregion
        #region Private Functions


        /// <summary>
        /// Creates database and database users
        /// </summary>
        /// <param name="strLicenseKey"></param>
        /// <param name="bUseIntegratedSec"></param>
        /// <param name="strServerName"></param>
        /// <param name="strUserName"></param>
        /// <param name="strPassword"></param>
        /// <param name="strErrorMessage"></param>
        /// <returns></returns>
        public static bool CreateDB(string strLicenseKey, bool bUseIntegratedSec, string strServerName, string strUserName, string strPassword, string strDefaultAdmin, ref string strErrorMessage)
        {
            string strConnectionStringMaster = "";
            string strConnectionString = "";
            string strIISMachineName = "";
            string strDomainName = "";
            string strParametersToReplace = "";
            

            try
            {




                // This is the local computer's NetBIOS name, which the user script receives as
                // @IISMachineName.
                strIISMachineName = System.Environment.MachineName;
                strDomainName = strDefaultAdmin.Substring(0, strDefaultAdmin.IndexOf("\\"));

                // Single quotes are doubled so that a name such as O'Neil stays inside its T-SQL
                // literal as O''Neil.
                strParametersToReplace = "DECLARE @IISMachineName NVARCHAR(MAX) DECLARE @DomainName NVARCHAR(MAX) SELECT @IISMachineName = '" + strIISMachineName.Replace("'", "''") + "' SELECT @DomainName = '" + strDomainName.Replace("'", "''") + "' ";

                if (bUseIntegratedSec)
                {
                    // Both server names get the same credentials; only the initial catalog
                    // differs.
                    strConnectionStringMaster = "Data Source=" + strServerName + ";Initial Catalog=master;Integrated Security=SSPI;";
                    strConnectionString = "Data Source=" + strServerName + ";Initial Catalog=SQLSpreads25;Integrated Security=SSPI;";
                }
                else
                {
                    strConnectionStringMaster = "Data Source=" + strServerName + ";Initial Catalog=master;User Id=" + strUserName + ";Password=" + strPassword + ";";
                    strConnectionString = "Data Source=" + strServerName + ";Initial Catalog=SQLSpreads25;User Id=" + strUserName + ";Password=" + strPassword + ";";
                }

                // The database script runs on master first, since the second connection opens the
                // new database as its catalog.
                if (!ExecuteSQLBatch(GetResource("CreateDatabase.sql"), strConnectionStringMaster, ref strErrorMessage))
                {
                    return false;
                }

                // The placeholder tag in the user script is swapped for the variable declarations,
                // so the script can read @IISMachineName and @DomainName.
                if (!ExecuteSQLBatch(GetResource("CreateUsers.sql").Replace("<TAG_WILL_BE_REPLACED><PARAMETERS_TAG></TAG_WILL_BE_REPLACED>", strParametersToReplace), strConnectionString, ref strErrorMessage))
                {
                    return false;
                }

                return true;



            }
            catch (Exception ex)
            {
                // Exceptions go on to the calling action, whose catch logs them and returns
                // Failure.
                throw ex;
            }
        }








        /// <summary>
        /// Get IIS Bindings
        /// </summary>
        public static bool GetIISBinding()
        {



            // This binds through the IIS metabase ADSI provider to the site with id 1.
            DirectoryEntry site = new DirectoryEntry("IIS://localhost/w3svc/1");
            site.AuthenticationType = AuthenticationTypes.ReadonlyServer;




            PropertyValueCollection bindings = site.Properties["ServerBindings"];

            foreach (object binding in bindings)
            {
                // Each binding has the form IP:port:host, so ":80:" splits into an empty IP, "80"
                // and an empty host.
                string[] bindingParts = binding.ToString().Split(':');

                string IP = bindingParts[0];
                string port = bindingParts[1];
                string host = bindingParts[2];

            }



            return true;
        }






        /// <summary>
        /// Create Application pool
        /// </summary>
        public static bool SetupApplicationPool()
        {


            DirectoryEntry appPools = new DirectoryEntry("/W3SVC/AppPools");

            // The helper gives null instead of throwing when the entry cannot be built.
            DirectoryEntry myAppPool = GetDirectoryEntry("IIS://localhost/W3SVC/AppPools/sqlspreads25");



            return true;
        }







        /// <summary>
        /// The DirectoryEntry constructor does not contact the directory, so binding errors surface
        /// only later, when the entry is first used.
        /// </summary>
        private static DirectoryEntry GetDirectoryEntry(string Path)
        {
            DirectoryEntry de;
            try
            {
                de = new DirectoryEntry(Path);
            }
            catch
            {
                return null;
            }

            if (de == null)
            {
                return null;
            }
            else
            {
                return de;
            }
        }





        /// <summary>
        /// Executes SQL Batch.
        /// </summary>
        public static bool ExecuteSQLBatch(string strSQL, string strConnectionString, ref string strErrorMsg)
        {

            // No catch follows, so connection and SQL errors reach the caller as exceptions.
            SqlConnection sqlCnn = new SqlConnection();
            SqlCommand sqlCmd = new SqlCommand();

            try
            {
                // Open the database connection
                sqlCnn.ConnectionString = strConnectionString;
                sqlCnn.Open();

                // Populate the SqlCommand object.
                sqlCmd.Connection = sqlCnn;
                sqlCmd.CommandType = System.Data.CommandType.Text;
                sqlCmd.CommandText = strSQL;


                // Executes SQL statement and closes the connection.
                SqlDataReader dr = sqlCmd.ExecuteReader();


                // A script reports its result in its first row; if it returns no rows, the batch
                // counts as successful.
                if (dr.Read())
                {
                    // Only the exact uppercase text "TRUE" counts as success, and a missing
                    // ReturnValue column throws.
                    if (dr["ReturnValue"].ToString() != "TRUE")
                    {
                        // The script's own ErrorMessage column becomes the caller's error text.
                        strErrorMsg = dr["ErrorMessage"].ToString();
                        dr.Close();
                        sqlCnn.Close();
                        return false;
                    }

                }

                sqlCnn.Close();
                dr.Close();

                return true;
            }
            finally
            {
                // Also on an exception, so neither the connection nor its reader stays open.
                sqlCnn.Close();
            }
        }










        /// <summary>
        /// Read values(PORT,IP,HEADERS) in web.config specified in INSTALLDIR directory
        /// Used for uninstall
        /// </summary>
        /// <param name="strInstalldir"></param>
        /// <param name="strIIS_IP"></param>
        public static void ReadConfigValues(string strInstalldir, ref string strDBConnection, ref string strIIS_PORT, ref string strIIS_IP, ref string strIIS_HEADER)
        {

            string strConfigXml = "";
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;

            // A missing web.config throws FileNotFoundException, which the calling action turns
            // into Failure.
            strConfigXml = File.ReadAllText(strInstalldir + "\\web.config");

            doc.LoadXml(strConfigXml);

            // The XPath selects the connectionString attribute of the add element named
            // SSDataModel; if several match, the first wins.
            if (doc.SelectSingleNode("/configuration/connectionStrings/add[@name='SSDataModel']/@connectionString") != null)
            {
                strDBConnection = doc.SelectSingleNode("/configuration/connectionStrings/add[@name='SSDataModel']/@connectionString").Value;
            }

            // Each setting is optional, and its ref argument keeps the caller's value when the key
            // is absent.
            if (doc.SelectSingleNode("/configuration/appSettings/add[@key='IIS_PORT']/@value") != null)
            {
                strIIS_PORT = doc.SelectSingleNode("/configuration/appSettings/add[@key='IIS_PORT']/@value").Value;
            }



            if (doc.SelectSingleNode("/configuration/appSettings/add[@key='IIS_IP']/@value") != null)
            {
                strIIS_IP = doc.SelectSingleNode("/configuration/appSettings/add[@key='IIS_IP']/@value").Value;
            }


            if (doc.SelectSingleNode("/configuration/appSettings/add[@key='IIS_HEADER']/@value") != null)
            {
                strIIS_HEADER = doc.SelectSingleNode("/configuration/appSettings/add[@key='IIS_HEADER']/@value").Value;
            }
        }




        /// <summary>
        /// Gets Embeddedresource text and returns it in a string
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static string GetResource(string resourceName)
        {

            // Resource names are the namespace, the folder and the file, so "CreateDatabase.sql"
            // becomes "TorreRio.SQLScripts.CreateDatabase.sql"; an unknown name yields a null
            // stream, which the StreamReader constructor rejects.
            TextReader tr = new StreamReader(
            Assembly.GetExecutingAssembly().
            GetManifestResourceStream("TorreRio.SQLScripts." + resourceName));

            // StreamReader picks the encoding from a byte order mark and otherwise reads UTF-8.
            string strData = tr.ReadToEnd();
            tr.Close();
            return strData;
        }
        #endregion

        #endregion

    }
}
