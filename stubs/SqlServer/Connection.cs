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
        List<Tuple<string[], object[]>> results;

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

        /// <summary>Runs a batch and writes its result sets; an error comes after the results made before it.</summary>
        public void Run(string sql, BinaryWriter reply)
        {
            results = new List<Tuple<string[], object[]>>();
            SqlError error = null;
            try
            {
                Execute(sql);
            }
            catch (SqlError e)
            {
                error = e;
            }
            for (int i = 0; i < results.Count; i++)
            {
                string[] names = results[i].Item1;
                object[] values = results[i].Item2;
                reply.Write((byte)0x81);
                reply.Write((ushort)names.Length);
                for (int iColumn = 0; iColumn < names.Length; iColumn++)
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
                SqlServer.Done(reply, i + 1 < results.Count || error != null ? 0x11 : 0x10, 1);
            }
            if (error != null)
            {
                throw error;
            }
            if (results.Count == 0)
            {
                SqlServer.Done(reply, 0, 0);
            }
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
            batch();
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

        void Expect(string word)
        {
            if (!Accept(word))
            {
                throw Syntax();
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
            if (Accept("IF"))
            {
                Func<object> condition = Condition();
                Action then = Statement();
                Action otherwise = Accept("ELSE") ? Statement() : () => { };
                return () => (true.Equals(condition()) ? then : otherwise)();
            }
            if (Accept("SELECT"))
            {
                List<string> names = new List<string>();
                List<Func<object>> columns = new List<Func<object>>();
                do
                {
                    columns.Add(Condition());
                    names.Add(Accept("AS") ? Next() : "");
                }
                while (Accept(","));
                return () => results.Add(Tuple.Create(names.ToArray(), columns.Select(column => column()).ToArray()));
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
            Func<object> left = Value();
            if (Accept("="))
            {
                Func<object> right = Value();
                return () =>
                {
                    object a = left();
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
            if (word.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return () => null;
            }
            if (word.Equals("CASE", StringComparison.OrdinalIgnoreCase))
            {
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
            }
            throw new SqlError(195, "'" + word + "' is not a recognized built-in function name.");
        }
    }
}
