/*
 * Tests the custom actions that talk to SQL Server. xUnit makes a new instance for each test, so
 * each test gets its own in-memory server with master and two logins. Each test builds sessions
 * through Connect and then checks the properties set, the server's own state, or the captured log.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace TorreRio
{
    /// <summary>The actions that talk to SQL Server, each test against its own SQL Server stand-in.</summary>
    public class DatabaseActionsTests
    {
        /// <summary>
        /// The first login gets every right and "reader" gets none, so the two logins stand for an
        /// administrator and a plain user.
        /// </summary>
        readonly SqlServer server = new SqlServer(new[] { "sa=Secret1", "reader=Secret2" });
        readonly string strServerName;

        public DatabaseActionsTests()
        {
            // Port 0 takes a free port, and "host,port" is the server name form the actions
            // connect with.
            strServerName = "127.0.0.1," + server.Start(0);
        }

        Session Connect(string strUser, string strPassword)
        {
            Session session = new Session();
            session.LogWriter = new StringWriter();
            session["SQLSERVERNAME"] = strServerName;
            session["SQLUSERNAME"] = strUser;
            session["SQLPASSWORD"] = strPassword;
            // The domain part matters: CreateDB is expected to make the login "CONTOSO\" plus the
            // machine name plus "$".
            session["DEFAULTUSER"] = @"CONTOSO\installer";
            return session;
        }

        [Fact]
        public void CheckDBConnectionFindsNoDatabaseAndTheLoginsRights()
        {
            Session session = Connect("sa", "Secret1");
            Assert.Equal(ActionResult.Success, CustomActions.CheckDBConnection(session));
            // A new server holds only master, so the database is not found yet.
            Assert.Equal("NO_DB_EXISTS", session["CHECKDB_VALUE"]);
            Assert.Equal("OK", session["DB_PERMISSSIONS"]);

            session = Connect("reader", "Secret2");
            CustomActions.CheckDBConnection(session);
            Assert.Equal("NOK", session["DB_PERMISSSIONS"]);

            session = Connect("sa", "wrong");
            // A failed login still ends in Success, and the failure shows only through the two
            // properties.
            Assert.Equal(ActionResult.Success, CustomActions.CheckDBConnection(session));
            Assert.Equal("COULD_NOT_CONNECT", session["CHECKDB_VALUE"]);
            Assert.Contains("Login failed for user 'sa'.", session["CHECKDB_ERROR_MESSAGE"]);
        }

        [Fact]
        public void CreateDBMakesTheDatabaseAndTheIISMachinesLoginAndCanRunAgain()
        {
            Session session = Connect("sa", "Secret1");
            Assert.Equal(ActionResult.Success, CustomActions.CreateDB(session));
            CustomActions.CheckDBConnection(session);
            Assert.Equal("DB_EXISTS", session["CHECKDB_VALUE"]);
            string strLogin = @"CONTOSO\" + Environment.MachineName + "$";
            // A Windows login is stored without a password.
            Assert.Null(server.Logins[strLogin].Password);
            Assert.Contains("db_owner", server.Databases["SQLSpreads25"].Users[strLogin].Roles);
            // A second run must succeed even though the database and the login now exist.
            Assert.Equal(ActionResult.Success, CustomActions.CreateDB(session));
        }

        [Fact]
        public void CreateDBFailsWithoutRightsOrWithoutDomain()
        {
            Session session = Connect("reader", "Secret2");
            Assert.Equal(ActionResult.Failure, CustomActions.CreateDB(session));
            Assert.Contains("CreateDB Failed. Error: CREATE DATABASE permission denied in database 'master'.", session.LogWriter.ToString());

            session = Connect("sa", "Secret1");
            // Without a domain part in DEFAULTUSER, CreateDB is expected to fail.
            session["DEFAULTUSER"] = "installer";
            Assert.Equal(ActionResult.Failure, CustomActions.CreateDB(session));
        }
    }
}
