// Stand-in for SQL Server, for SQLHelper's System.Data.SqlClient connections. It is a small TDS server:
// PRELOGIN (answered without encryption), LOGIN7 (logged in to PostgreSQL through ODBC, odbc-postgresql,
// with the login's user, password and database) and SQL batches, whose text it runs on that PostgreSQL
// connection, sending back rows, affected-row counts or PostgreSQL's error message. The SQL is PostgreSQL's.
// Settings: the port (first argument, else SQLSERVER_STANDIN_PORT, else 1433) on 127.0.0.1, and PostgreSQL's
// host and port (PGHOST, PGPORT; localhost and 5432 when unset).
using System;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT") ?? "1433";
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(port, CultureInfo.InvariantCulture));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class Session
    {
        const byte SqlBatch = 0x01, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpClient client;
        readonly NetworkStream stream;
        OdbcConnection pg;

        internal Session(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        internal void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == PreLogin)
                    {
                        // VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported), terminator
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (type == Login7)
                        Login(message, w);
                    else if (type == SqlBatch)
                        Batch(message, w);
                    else if (type == Attention)
                        WriteDone(w, DoneAttention, 0);
                    Send(reply.ToArray());
                }
            }
            catch (IOException) { }
            finally
            {
                if (pg != null)
                    pg.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                type = 0;
                if (!ReadFully(header))
                    return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(data))
                    return null;
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0); // end of message
            return body.ToArray();
        }

        bool ReadFully(byte[] buffer)
        {
            for (int n, offset = 0; offset < buffer.Length; offset += n)
                if ((n = stream.Read(buffer, offset, buffer.Length - offset)) <= 0)
                    return false;
            return true;
        }

        // tabular result packets of at most 4096 bytes, the smallest packet size a client asks for
        void Send(byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4088, payload.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + n == payload.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Bytes 4 and 5 stay zero, whereas SQL Server puts the session's process ID there.
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
        }

        void Login(byte[] m, BinaryWriter w)
        {
            string user = LoginField(m, 40, false), database = LoginField(m, 68, false);
            try
            {
                pg = new OdbcConnection(string.Format(CultureInfo.InvariantCulture,
                    "Driver={{PostgreSQL Unicode}};Server={0};Port={1};Database={2};Uid={3};Pwd={{{4}}};BoolsAsChar=0;",
                    Environment.GetEnvironmentVariable("PGHOST") ?? "localhost", Environment.GetEnvironmentVariable("PGPORT") ?? "5432",
                    database, user, LoginField(m, 44, true)));
                pg.Open();
            }
            catch (Exception)
            {
                pg = null;
                WriteError(w, 18456, 14, "Login failed for user '" + user + "'.");
                WriteDone(w, DoneError, 0);
                return;
            }
            string program = "SQL Server stand-in";
            // Only LOGINACK and DONE follow a login here, unlike SQL Server, which also sends
            // ENVCHANGE tokens such as the current database and the packet size.
            w.Write((byte)0xAD); // LOGINACK: SQL interface, TDS 7.4, program name and version
            w.Write((ushort)(10 + program.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            w.Write((byte)program.Length);
            w.Write(program.ToCharArray());
            w.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(w, 0, 0);
        }

        // an offset and a length in characters at 'at'; a password's bytes are XORed with 0xA5 and their nibbles swapped
        static string LoginField(byte[] m, int at, bool password)
        {
            int offset = m[at] | m[at + 1] << 8;
            byte[] text = new byte[(m[at + 2] | m[at + 3] << 8) * 2];
            for (int i = 0; i < text.Length; i++)
            {
                int b = password ? m[offset + i] ^ 0xA5 : m[offset + i];
                text[i] = (byte)(password ? b << 4 | b >> 4 : b);
            }
            return Encoding.Unicode.GetString(text);
        }

        void Batch(byte[] m, BinaryWriter w)
        {
            int headers = BitConverter.ToInt32(m, 0); // ALL_HEADERS before the text
            try
            {
                using (OdbcCommand command = new OdbcCommand(Encoding.Unicode.GetString(m, headers, m.Length - headers), pg))
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            WriteRows(w, reader);
                        else if (reader.RecordsAffected >= 0)
                            WriteDone(w, DoneMore | DoneCount, reader.RecordsAffected);
                        else
                            WriteDone(w, DoneMore, 0);
                    } while (reader.NextResult());
                }
                WriteDone(w, 0, 0);
            }
            catch (Exception e)
            {
                OdbcException odbc = e as OdbcException;
                // Every failure is reported as error 50000 with severity 16 and carries
                // PostgreSQL's or the exception's message, unlike SQL Server, which sends the
                // number of the specific error.
                WriteError(w, 50000, 16, odbc != null && odbc.Errors.Count > 0 ? odbc.Errors[0].Message : e.Message);
                WriteDone(w, DoneError, 0);
            }
        }

        static void WriteRows(BinaryWriter w, OdbcDataReader r)
        {
            int count = r.FieldCount;
            byte[] types = new byte[count], lengths = new byte[count];
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(0); // user type
                w.Write((ushort)1); // nullable
                Type t = r.GetFieldType(i);
                switch (Type.GetTypeCode(t))
                {
                    case TypeCode.Int16: types[i] = 0x26; lengths[i] = 2; break; // INTN
                    case TypeCode.Int32: types[i] = 0x26; lengths[i] = 4; break;
                    case TypeCode.Int64: types[i] = 0x26; lengths[i] = 8; break;
                    case TypeCode.Boolean: types[i] = 0x68; lengths[i] = 1; break; // BITN
                    case TypeCode.Single: types[i] = 0x6D; lengths[i] = 4; break; // FLTN
                    case TypeCode.Double: types[i] = 0x6D; lengths[i] = 8; break;
                    case TypeCode.DateTime: types[i] = 0x6F; lengths[i] = 8; break; // DATETIMN
                    // Every type not matched above, including decimals and GUIDs, goes out as
                    // NVARCHAR text or as binary, so clients read strings where SQL Server would
                    // send its own numeric or uniqueidentifier types.
                    default: types[i] = t == typeof(byte[]) ? (byte)0xA5 : (byte)0xE7; break; // BIGVARBINARY, else NVARCHAR
                }
                w.Write(types[i]);
                if (lengths[i] > 0)
                    w.Write(lengths[i]);
                else
                    w.Write((ushort)8000);
                if (types[i] == 0xE7)
                    w.Write(collation);
                w.Write((byte)r.GetName(i).Length);
                w.Write(r.GetName(i).ToCharArray());
            }
            long rows = 0;
            for (; r.Read(); rows++)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < count; i++)
                {
                    object v = r.GetValue(i);
                    byte[] data;
                    if (v is DBNull)
                        data = null;
                    else if (types[i] == 0x26)
                        data = BitConverter.GetBytes(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                    else if (types[i] == 0x68)
                        data = new byte[] { (byte)((bool)v ? 1 : 0) };
                    else if (types[i] == 0x6D)
                        data = lengths[i] == 4 ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes((double)v);
                    else if (types[i] == 0x6F)
                    {
                        // days since 1900-01-01, then three-hundredths of a second since midnight
                        DateTime d = (DateTime)v;
                        data = new byte[8];
                        BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days).CopyTo(data, 0);
                        BitConverter.GetBytes((uint)(d.TimeOfDay.Ticks * 3 / 100000)).CopyTo(data, 4);
                    }
                    else
                        data = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (lengths[i] > 0)
                    {
                        w.Write((byte)(data == null ? 0 : lengths[i]));
                        if (data != null)
                            w.Write(data, 0, lengths[i]);
                    }
                    else
                    {
                        w.Write((ushort)(data == null ? 0xFFFF : data.Length));
                        if (data != null)
                            w.Write(data);
                    }
                }
            }
            WriteDone(w, DoneMore | DoneCount, rows);
        }

        static void WriteError(BinaryWriter w, int number, byte severity, string message)
        {
            // The server name is fixed, and the state and line number are always 1 and 0, whereas
            // SQL Server reports its own name and the line in the batch where the error arose.
            string server = "standin";
            w.Write((byte)0xAA); // ERROR
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1); // state
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(message.ToCharArray());
            w.Write((byte)server.Length);
            w.Write(server.ToCharArray());
            w.Write((byte)0); // no procedure
            w.Write(0); // line
        }

        static void WriteDone(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD); // DONE
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
