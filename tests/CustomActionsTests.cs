/*
 * Checks three custom actions that need no database, each on a fresh Session from the stub. It
 * reads back the properties they set and, for a failure, the text written to the session's log.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace TorreRio
{
    public class CustomActionsTests
    {
        [Fact]
        public void GenerateClientIDSetsANewGuidAtEachRun()
        {
            Session session = new Session();
            Assert.Equal(ActionResult.Success, CustomActions.GenerateClientID(session));
            string strFirst = session["CLIENTID"];
            // Guid.Parse throws FormatException on any other text, so this line is the check that
            // the value is a GUID.
            Guid.Parse(strFirst);
            // The second run on the same session must replace CLIENTID, not keep the first value.
            CustomActions.GenerateClientID(session);
            Assert.NotEqual(strFirst, session["CLIENTID"]);
        }

        [Fact]
        public void GetSystemParametersSetsUserAndOSVersion()
        {
            Session session = new Session();
            Assert.Equal(ActionResult.Success, CustomActions.GetSystemParameters(session));
            Version version = Environment.OSVersion.Version;
            bool bFrom61 = version >= new Version(6, 1);
            Assert.EndsWith(Environment.UserName, session["DEFAULTUSER"]);
            // Joins the parts with "." on both sides; on version 10.0 it expects OSMajorVersion
            // "10" and OSMinorVersion "0".
            Assert.Equal(version.Major + "." + version.Minor, session["OSMajorVersion"] + "." + session["OSMinorVersion"]);
            Assert.Equal(bFrom61 ? "1" : "0", session["CAN_ENABLE_IIS_AUTOMATICALLY"]);
            // Version 10.0 expects "W8OrHigher", 6.1 expects "W7_Or_Server2008R2" and 5.1 expects
            // "XP_OrServer2003", while 6.0 matches no case and expects "".
            Assert.Equal(version >= new Version(6, 2) ? "W8OrHigher" : bFrom61 ? "W7_Or_Server2008R2" : version.Major == 5 ? "XP_OrServer2003" : "", session["OSVersion"]);
        }

        [Fact]
        public void ReadConfigValuesReadsWebConfigAndFailsWithoutConnectionString()
        {
            // A new folder named by a GUID, so that no run reads another run's web.config.
            string strInstalldir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string strConfig = Path.Combine(strInstalldir, "web.config");
            string strSettings = "<appSettings><add key='IIS_PORT' value='8080'/><add key='IIS_IP' value='*'/><add key='IIS_HEADER' value='spreads'/></appSettings>";
            File.WriteAllText(strConfig, "<configuration><connectionStrings><add name='SSDataModel' connectionString='Data Source=db1;Initial Catalog=x'/></connectionStrings>" + strSettings + "</configuration>");
            Session session = new Session();
            session["INSTALLDIR"] = strInstalldir;
            Assert.Equal(ActionResult.Success, CustomActions.ReadConfigValues(session));
            Assert.Equal("db1", session["SQLSERVERNAME"]);
            Assert.Equal("8080", session["IIS_PORT"]);
            Assert.Equal("*", session["IIS_IP"]);
            Assert.Equal("spreads", session["IIS_HEADER"]);

            // The same settings without connectionStrings must make the action fail.
            File.WriteAllText(strConfig, "<configuration>" + strSettings + "</configuration>");
            // The writer is swapped in before the run, so the log text can be read after it.
            session.LogWriter = new StringWriter();
            Assert.Equal(ActionResult.Failure, CustomActions.ReadConfigValues(session));
            Assert.Contains("An exception occured in ReadConfigValues", session.LogWriter.ToString());
        }
    }
}
