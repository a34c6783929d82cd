// Stand-in for SQL Server, which can't be had here: it speaks just enough of the TDS protocol for
// System.Data.SqlClient under Mono, and runs each statement that it receives on a SQLite file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Zenlefen.PortalAccess.Stubs
{
    /// <summary>
    /// Stand-in for SQL Server: answers SqlClient's PRELOGIN, LOGIN7, SQL batches and sp_executesql calls
    /// on 127.0.0.1 with what SQLite computes from the statements
    /// </summary>
    public class SqlServerStub
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int MaxPayload = 4096 - 8;

        private readonly SqliteConnection Database;
        private readonly TcpListener Listener;

        public int Port { get { return ((IPEndPoint)Listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Runs the .sql files on the SQLite file, then listens on the port (0: a free one)
        /// </summary>
        public SqlServerStub(string sqliteFile, int port, IEnumerable<string> sqlFiles)
        {
            Database = new SqliteConnection("Data Source=" + sqliteFile);
            Database.Open();
            foreach (string sqlFile in sqlFiles)
            {
                using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(sqlFile), Database))
                    cmd.ExecuteNonQuery();
            }
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = Listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    MemoryStream message = new MemoryStream();
                    byte[] header = new byte[8];
                    while (ReadFully(stream, header))
                    {
                        byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                        if (!ReadFully(stream, payload))
                            return;
                        message.Write(payload, 0, payload.Length);
                        if ((header[1] & 0x01) == 0)
                            continue;
                        Send(stream, Answer(header[0], message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, a SQLite error in a statement included, ends the connection with
                // only this console line, where SQL Server would send an error token and keep the
                // connection open.
                Console.Error.WriteLine("SQL Server stand-in: " + ex.Message);
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
            {
                if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] answer)
        {
            for (int offset = 0, packetID = 1; ; offset += MaxPayload, packetID++)
            {
                int length = Math.Min(MaxPayload, answer.Length - offset);
                bool last = offset + length == answer.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = (byte)packetID;
                Buffer.BlockCopy(answer, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last)
                    return;
            }
        }

        private byte[] Answer(byte type, byte[] message)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            if (type == 0x12)
            {
                // PRELOGIN: VERSION, then ENCRYPTION 0x02 (not supported)
                w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 0x02 });
            }
            else if (type == 0x10)
            {
                // LOGIN7: any login; ENVCHANGE (SQL collation), LOGINACK, DONE
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                w.Write(Collation);
                w.Write((byte)0);
                string program = "SqlServerStub";
                w.Write((byte)0xAD);
                w.Write((short)(10 + 2 * program.Length));
                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(w, program);
                w.Write(0);
                WriteDone(w, 0, 0, 0);
            }
            else if (type == 0x01)
            {
                // SQL batch: ALL_HEADERS, then the statement
                r.ReadBytes(r.ReadInt32() - 4);
                Execute(w, Encoding.Unicode.GetString(r.ReadBytes(message.Length)), new List<SqliteParameter>());
            }
            else if (type == 0x03)
            {
                // RPC sp_executesql: ALL_HEADERS, 0xFFFF, procedure id, options; the statement, its declarations, the values
                r.ReadBytes(r.ReadInt32() - 4 + 6);
                List<SqliteParameter> parameters = new List<SqliteParameter>();
                while (r.BaseStream.Position < message.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                    r.ReadByte();
                    parameters.Add(new SqliteParameter(name, ReadValue(r) ?? DBNull.Value));
                }
                // Every RPC is run as sp_executesql here: the procedure id is skipped, the first
                // parameter is taken as the statement, and the second, its declarations, is
                // dropped.
                Execute(w, (string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2));
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static object ReadValue(BinaryReader r)
        {
            byte dataType = r.ReadByte();
            if (dataType == 0xE7)
            {
                r.ReadBytes(2 + Collation.Length);
                ushort byteCount = r.ReadUInt16();
                return byteCount == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(byteCount));
            }
            r.ReadByte();
            if (r.ReadByte() == 0)
                return null;
            if (dataType == 0x26)
                return r.ReadInt32();
            if (dataType == 0x6F)
                return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadInt32() * 10.0 / 3);
            // Only nvarchar, intn and datetimen parameters are read, while SQL Server accepts many
            // more types.
            throw new NotSupportedException("parameter type 0x" + dataType.ToString("X2"));
        }

        private void Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters)
        {
            lock (Database)
            {
                // T-SQL joins strings with +, SQLite with ||
                using (SqliteCommand cmd = new SqliteCommand(Regex.Replace(sql, @"('(?:[^']|'')*')\s*\+", "$1 ||"), Database))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                        {
                            WriteDone(w, 0x10, 0, reader.RecordsAffected);
                            return;
                        }
                        // Only the first result set is sent, while SQL Server answers each
                        // statement of a batch.
                        WriteRows(w, reader);
                    }
                }
            }
        }

        private static void WriteRows(BinaryWriter w, SqliteDataReader reader)
        {
            string[] types = new string[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((short)reader.FieldCount);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = reader.GetDataTypeName(i).ToUpperInvariant();
                w.Write(0);
                w.Write((short)0x0001);
                // A column whose SQLite type starts with neither INT nor VARBINARY, one declared
                // DATETIME for instance, is described as nvarchar and its value is sent as text,
                // where SQL Server would send the column's own type.
                if (types[i].StartsWith("INT"))
                {
                    w.Write(new byte[] { 0x26, 0x04 });
                }
                else if (types[i].StartsWith("VARBINARY"))
                {
                    w.Write((byte)0xA5);
                    w.Write((short)8000);
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((short)8000);
                    w.Write(Collation);
                }
                WriteBVarChar(w, reader.GetName(i));
            }

            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (types[i].StartsWith("INT"))
                    {
                        w.Write((byte)(value == null ? 0 : 4));
                        if (value != null)
                            w.Write(Convert.ToInt32(value));
                        continue;
                    }
                    byte[] bytes = value as byte[] ?? (value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)));
                    w.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                    if (bytes != null)
                        w.Write(bytes);
                }
            }
            WriteDone(w, 0x10, 0xC1, rows);
        }

        private static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void WriteDone(BinaryWriter w, short status, short command, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rowCount);
        }
    }
}
