// Stand-in for SQL Server, which no machine here has: it speaks TDS 7.4 on 127.0.0.1, holds its
// databases, logins and users in memory, and runs only the T-SQL that this project sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorreRio
{
    /// <summary>A login of the server, or a user of a database.</summary>
    public class Principal
    {
        /// <summary>Its id.</summary>
        public int Id;

        /// <summary>A SQL login's password; null for a Windows login.</summary>
        public string Password;

        /// <summary>A login with every server right.</summary>
        public bool Sysadmin;

        /// <summary>A user's login, and the roles that it is a member of.</summary>
        public string Login;
        public HashSet<string> Roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A database and its users.</summary>
    public class Database
    {
        public string Name;
        public int Id;
        public Dictionary<string, Principal> Users = SqlServer.Map<Principal>();
    }

    /// <summary>An error as SQL Server raises it; the client gets it as a SqlException.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    /// <summary>The server: its state, and a listener that serves each connection on its own thread.</summary>
    public class SqlServer
    {
        /// <summary>The server's logins and databases, by name.</summary>
        public readonly Dictionary<string, Principal> Logins = Map<Principal>();
        public readonly Dictionary<string, Database> Databases = Map<Database>();

        /// <summary>A map by name that ignores case, as SQL Server's default collation does.</summary>
        public static Dictionary<string, T> Map<T>()
        {
            return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A server holding master and the LOGIN=PASSWORD logins; the first has every right.</summary>
        public SqlServer(IEnumerable<string> logins)
        {
            AddDatabase("master");
            foreach (string strLogin in logins)
            {
                string[] parts = strLogin.Split(new[] { '=' }, 2);
                AddLogin(parts[0], parts[1], Logins.Count == 0);
            }
        }

        /// <summary>Starts as SqlServer.exe PORT LOGIN=PASSWORD [LOGIN=PASSWORD ...].</summary>
        public static void Main(string[] args)
        {
            new SqlServer(args.Skip(1)).Start(int.Parse(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1 at the port (0 for a free one) and returns the port.</summary>
        public int Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("Listening on 127.0.0.1," + port);
            return port;
        }

        /// <summary>Adds a database, and a login (a Windows login has no password).</summary>
        public void AddDatabase(string name)
        {
            Databases[name] = new Database { Name = name, Id = Databases.Count + 1 };
            Console.WriteLine("Created database " + name);
        }

        public void AddLogin(string name, string password, bool bSysadmin)
        {
            Logins[name] = new Principal { Id = Logins.Count + 1, Password = password, Sysadmin = bSysadmin };
            Console.WriteLine("Created " + (password == null ? "Windows" : "SQL") + " login " + name + (bSysadmin ? " with every right" : ""));
        }

        void Serve(TcpClient client)
        {
            Connection connection = new Connection(this);
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    byte[] message;
                    while ((message = Receive(new BinaryReader(stream))) != null)
                    {
                        BinaryWriter reply = new BinaryWriter(new MemoryStream());
                        try
                        {
                            if (message[0] == 0x12)
                            {
                                // VERSION 15.0.2000 and ENCRYPTION 2, not supported: the login comes in clear.
                                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                            }
                            else if (message[0] == 0x10)
                            {
                                connection.Login(message, reply);
                            }
                            else
                            {
                                // After the type byte, ALL_HEADERS with its length first, then the SQL text.
                                int iText = 1 + BitConverter.ToInt32(message, 1);
                                lock (this)
                                {
                                    connection.Run(Encoding.Unicode.GetString(message, iText, message.Length - iText), reply);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SqlError error = e as SqlError ?? new SqlError(50000, e.Message);
                            Token(reply, 0xAA, body =>
                            {
                                body.Write(error.Number);
                                body.Write(new byte[] { 1, (byte)(error.Number == 18456 ? 14 : 16) });
                                Text(body, error.Message, true);
                                Text(body, "TorreRio", false);
                                Text(body, "", false);
                                body.Write(1);
                            });
                            Done(reply, 2, 0);
                        }
                        // One packet of type 0x04, marked as the last; every reply here is small.
                        byte[] payload = ((MemoryStream)reply.BaseStream).ToArray();
                        stream.Write(new byte[] { 4, 1, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0 }, 0, 8);
                        stream.Write(payload, 0, payload.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Reads one message, packet by packet: its type, then its payload; null at the end.</summary>
        static byte[] Receive(BinaryReader reader)
        {
            MemoryStream message = new MemoryStream();
            byte[] header;
            do
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8)
                {
                    return null;
                }
                if (message.Length == 0)
                {
                    message.WriteByte(header[0]);
                }
                byte[] payload = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        /// <summary>Writes a token whose body follows its 2-byte length.</summary>
        public static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        /// <summary>Writes a text after its length in characters: 2 bytes when wide, else 1.</summary>
        public static void Text(BinaryWriter writer, string text, bool bWide)
        {
            if (bWide)
            {
                writer.Write((ushort)text.Length);
            }
            else
            {
                writer.Write((byte)text.Length);
            }
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Writes DONE: status 0x01 more follows, 0x02 error, 0x10 the count is valid.</summary>
        public static void Done(BinaryWriter writer, int status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
