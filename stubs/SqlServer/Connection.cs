// Part of the SQL Server stand-in: one connection's login, and the reader and runner of its T-SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreRio
{
    /// <summary>One client's connection: its login and database. A batch is read whole into actions, then run.</summary>
    public class Connection
    {
        static readonly Regex Words = new Regex(@"--.*|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|@*\w+|\S");

        readonly SqlServer server;
        Principal login;
        Database database;
        List<string> tokens;
        int iNext;
        BinaryWriter reply;
        Dictionary<string, object> variables;
        string strError;

        public Connection(SqlServer server)
        {
            this.server = server;
        }

        /// <summary>Checks a LOGIN7 message's user, password and database, and answers with LOGINACK.</summary>
        public void Login(byte[] message, BinaryWriter reply)
        {
            string strUser = Encoding.Unicode.GetString(Field(message, 40));
            string strPassword = Encoding.Unicode.GetString(Field(message, 44).Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray());
            string strDatabase = Encoding.Unicode.GetString(Field(message, 68));
            Principal found;
            if (!server.Logins.TryGetValue(strUser, out found) || found.Password != strPassword)
            {
                throw new SqlError(18456, "Login failed for user '" + strUser + "'.");
            }
            // An empty database name opens master here, whereas SQL Server would open the login's
            // default database.
            if (!server.Databases.TryGetValue(strDatabase == "" ? "master" : strDatabase, out database))
            {
                throw new SqlError(4060, "Cannot open database \"" + strDatabase + "\" requested by the login. The login failed.");
            }
            login = found;
            SqlServer.Token(reply, 0xAD, body =>
            {
                body.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                SqlServer.Text(body, "TorreRio", false);
                body.Write(new byte[] { 15, 0, 7, 0xD0 });
            });
            SqlServer.Done(reply, 0, 0);
        }

        /// <summary>The bytes of a LOGIN7 field whose offset and length in characters stand at the given place.</summary>
        static byte[] Field(byte[] message, int at)
        {
            return message.Skip(1 + BitConverter.ToUInt16(message, 1 + at)).Take(2 * BitConverter.ToUInt16(message, 3 + at)).ToArray();
        }

        /// <summary>Runs a batch; its result sets are written as its SELECTs run.</summary>
        public void Run(string sql, BinaryWriter reply)
        {
            this.reply = reply;
            Execute(sql);
            SqlServer.Done(reply, 0, 0);
        }

        void Execute(string sql)
        {
            tokens = Words.Matches(sql).Cast<Match>().Select(match => match.Value).Where(word => !word.StartsWith("--")).ToList();
            iNext = 0;
            Action batch = Block();
            if (iNext < tokens.Count)
            {
                throw Syntax();
            }
            // A batch run by EXEC sees none of its caller's variables.
            Dictionary<string, object> outer = variables;
            variables = SqlServer.Map<object>();
            try
            {
                batch();
            }
            finally
            {
                variables = outer;
            }
        }

        SqlError Syntax()
        {
            return new SqlError(102, "Incorrect syntax near '" + (iNext < tokens.Count ? tokens[iNext] : "the end of the batch") + "'.");
        }

        bool Accept(string word)
        {
            if (iNext < tokens.Count && string.Equals(tokens[iNext], word, StringComparison.OrdinalIgnoreCase))
            {
                iNext++;
                return true;
            }
            return false;
        }

        void Expect(params string[] words)
        {
            foreach (string word in words)
            {
                if (!Accept(word))
                {
                    throw Syntax();
                }
            }
        }

        string Next()
        {
            if (iNext == tokens.Count)
            {
                throw Syntax();
            }
            return tokens[iNext++];
        }

        string Name()
        {
            string word = Next();
            return word.StartsWith("[") ? word.Substring(1, word.Length - 2).Replace("]]", "]") : word;
        }

        object Variable(string name)
        {
            object value;
            if (!variables.TryGetValue(name, out value))
            {
                throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            }
            return value;
        }

        /// <summary>Writes a result set of one row, then DONE with more to follow.</summary>
        void Write(List<string> names, object[] values)
        {
            reply.Write((byte)0x81);
            reply.Write((ushort)values.Length);
            for (int iColumn = 0; iColumn < values.Length; iColumn++)
            {
                // Nullable INTN, or NVARCHAR(4000) with a collation.
                reply.Write(0);
                reply.Write((ushort)1);
                reply.Write(values[iColumn] is int ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                SqlServer.Text(reply, names[iColumn], false);
            }
            reply.Write((byte)0xD1);
            foreach (object value in values)
            {
                if (value is int)
                {
                    reply.Write((byte)4);
                    reply.Write((int)value);
                }
                else
                {
                    byte[] text = value == null ? new byte[0] : Encoding.Unicode.GetBytes((string)value);
                    reply.Write((ushort)(value == null ? 0xFFFF : text.Length));
                    reply.Write(text);
                }
            }
            SqlServer.Done(reply, 0x11, 1);
        }

        static object Id(Dictionary<string, Principal> principals, object name)
        {
            Principal found;
            return principals.TryGetValue((string)name, out found) ? (object)found.Id : null;
        }

        /// <summary>Only a login with every right may change the server's state.</summary>
        void Require(int number, string message)
        {
            if (!login.Sysadmin)
            {
                throw new SqlError(number, message);
            }
        }

        /// <summary>Statements up to END or the end of the batch.</summary>
        Action Block()
        {
            List<Action> statements = new List<Action>();
            while (iNext < tokens.Count && !tokens[iNext].Equals("END", StringComparison.OrdinalIgnoreCase))
            {
                if (!Accept(";"))
                {
                    statements.Add(Statement());
                }
            }
            return () => statements.ForEach(statement => statement());
        }

        Action Statement()
        {
            if (Accept("BEGIN"))
            {
                Expect("TRY");
                Action body = Block();
                Expect("END", "TRY", "BEGIN", "CATCH");
                Action handler = Block();
                Expect("END", "CATCH");
                return () =>
                {
                    try
                    {
                        body();
                    }
                    catch (SqlError e)
                    {
                        strError = e.Message;
                        handler();
                        strError = null;
                    }
                };
            }
            // The declared type is read and dropped, so a variable takes any value unconverted.
            // Declaring a name twice only resets it to NULL, where SQL Server raises an error.
            if (Accept("DECLARE"))
            {
                string variable = Next();
                Next();
                if (Accept("("))
                {
                    Next();
                    Expect(")");
                }
                return () => variables[variable] = null;
            }
            if (Accept("EXEC"))
            {
                Func<object> sql = Value();
                return () => Execute((string)sql());
            }
            if (Accept("IF"))
            {
                Func<object> condition = Condition();
                Action then = Statement();
                Action otherwise = Accept("ELSE") ? Statement() : () => { };
                return () => (true.Equals(condition()) ? then : otherwise)();
            }
            if (Accept("SELECT"))
            {
                if (iNext + 1 < tokens.Count && tokens[iNext + 1] == "=" && tokens[iNext].StartsWith("@"))
                {
                    string variable = Next();
                    iNext++;
                    Func<object> value = Condition();
                    return () =>
                    {
                        Variable(variable);
                        variables[variable] = value();
                    };
                }
                List<string> names = new List<string>();
                List<Func<object>> columns = new List<Func<object>>();
                do
                {
                    columns.Add(Condition());
                    names.Add(Accept("AS") ? Name() : "");
                }
                while (Accept(","));
                return () => Write(names, columns.Select(column => column()).ToArray());
            }
            if (Accept("CREATE"))
            {
                if (Accept("DATABASE"))
                {
                    string name = Name();
                    return () =>
                    {
                        Require(262, "CREATE DATABASE permission denied in database 'master'.");
                        if (server.Databases.ContainsKey(name))
                        {
                            throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                        }
                        server.AddDatabase(name);
                    };
                }
                if (Accept("LOGIN"))
                {
                    string name = Name();
                    Expect("FROM", "WINDOWS");
                    return () =>
                    {
                        Require(15247, "User does not have permission to perform this action.");
                        if (server.Logins.ContainsKey(name))
                        {
                            throw new SqlError(15025, "The server principal '" + name + "' already exists.");
                        }
                        server.AddLogin(name, null, false);
                    };
                }
                Expect("USER");
                string user = Name();
                Expect("FOR", "LOGIN");
                string loginName = Name();
                return () =>
                {
                    Require(15247, "User does not have permission to perform this action.");
                    // An existing user of that name is replaced without error and the login is not
                    // checked, whereas SQL Server rejects both.
                    database.Users[user] = new Principal { Id = database.Users.Count + 5, Login = loginName };
                    Console.WriteLine("Created user " + user + " for login " + loginName + " in database " + database.Name);
                };
            }
            if (Accept("ALTER"))
            {
                Expect("ROLE");
                string role = Name();
                Expect("ADD", "MEMBER");
                string member = Name();
                return () =>
                {
                    Require(15151, "Cannot alter the role '" + role + "', because it does not exist or you do not have permission.");
                    // A member that is not a user of the database throws KeyNotFoundException,
                    // which Serve reports as error 50000, and any role name is accepted. SQL
                    // Server raises 15151 for an unknown role or member.
                    database.Users[member].Roles.Add(role);
                    Console.WriteLine("Added user " + member + " to role " + role + " in database " + database.Name);
                };
            }
            throw Syntax();
        }

        /// <summary>Comparisons joined by AND.</summary>
        Func<object> Condition()
        {
            Func<object> left = Comparison();
            while (Accept("AND"))
            {
                Func<object> first = left, second = Comparison();
                left = () => true.Equals(first()) && true.Equals(second());
            }
            return left;
        }

        /// <summary>A value, or a comparison with = (false where either side is NULL) or IS [NOT] NULL.</summary>
        Func<object> Comparison()
        {
            Func<object> left = Sum();
            if (Accept("="))
            {
                Func<object> right = Sum();
                return () =>
                {
                    object a = left();
                    // Text compares case-sensitively here, and an int never equals a text. SQL
                    // Server compares by the collation, case-insensitive by default, and converts
                    // between the types.
                    return a != null && a.Equals(right());
                };
            }
            if (Accept("IS"))
            {
                bool bNot = Accept("NOT");
                Expect("NULL");
                return () => (left() == null) != bNot;
            }
            return left;
        }

        /// <summary>Values joined by + into a text, which is NULL where any of them is.</summary>
        Func<object> Sum()
        {
            Func<object> left = Value();
            while (Accept("+"))
            {
                Func<object> first = left, second = Value();
                left = () =>
                {
                    object a = first(), b = second();
                    // Both sides are cast to string, so adding two numbers throws
                    // InvalidCastException, whereas SQL Server would add them.
                    return a == null || b == null ? null : (string)a + (string)b;
                };
            }
            return left;
        }

        Func<object> Value()
        {
            string word = Next();
            int iNumber;
            if (word == "(")
            {
                Func<object> inner = Condition();
                Expect(")");
                return inner;
            }
            if (word.StartsWith("'") || word.StartsWith("N'"))
            {
                string text = word.Substring(word.IndexOf('\'') + 1, word.Length - word.IndexOf('\'') - 2).Replace("''", "'");
                return () => text;
            }
            if (int.TryParse(word, out iNumber))
            {
                return () => iNumber;
            }
            if (word.StartsWith("@"))
            {
                return () => Variable(word);
            }
            if (word.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return () => null;
            }
            if (word.Equals("CASE", StringComparison.OrdinalIgnoreCase))
            {
                // Only one WHEN is read, whereas SQL Server's CASE allows several, and also a
                // simple CASE with an operand.
                Expect("WHEN");
                Func<object> condition = Condition();
                Expect("THEN");
                Func<object> then = Value();
                Func<object> otherwise = Accept("ELSE") ? Value() : () => null;
                Expect("END");
                return () => true.Equals(condition()) ? then() : otherwise();
            }
            List<Func<object>> arguments = new List<Func<object>>();
            Expect("(");
            if (!Accept(")"))
            {
                do
                {
                    arguments.Add(Condition());
                }
                while (Accept(","));
                Expect(")");
            }
            switch (word.ToUpperInvariant())
            {
                case "DB_ID":
                    return () =>
                    {
                        Database found;
                        return server.Databases.TryGetValue((string)arguments[0](), out found) ? (object)found.Id : null;
                    };
                case "HAS_PERMS_BY_NAME":
                    // Only the two rights that the installer asks for, ALTER ANY LOGIN and CREATE DATABASE.
                    return () => login.Sysadmin ? 1 : 0;
                case "SUSER_ID":
                    return () => Id(server.Logins, arguments[0]());
                case "DATABASE_PRINCIPAL_ID":
                    return () => Id(database.Users, arguments[0]());
                case "QUOTENAME":
                    // A NULL argument throws NullReferenceException here, whereas SQL Server's
                    // QUOTENAME returns NULL.
                    return () => "[" + ((string)arguments[0]()).Replace("]", "]]") + "]";
                case "ERROR_MESSAGE":
                    return () => strError;
            }
            throw new SqlError(195, "'" + word + "' is not a recognized built-in function name.");
        }
    }
}
