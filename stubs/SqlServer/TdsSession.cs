// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    /// <summary>
    /// One client connection: TDS packets, PRELOGIN, LOGIN7, SQL batches and attentions.
    /// </summary>
    internal class TdsSession
    {
        private const byte CONST_PACKET_SQL_BATCH = 1;
        private const byte CONST_PACKET_REPLY = 4;
        private const byte CONST_PACKET_ATTENTION = 6;
        private const byte CONST_PACKET_LOGIN7 = 16;
        private const byte CONST_PACKET_PRELOGIN = 18;
        private const byte CONST_ENCRYPT_NOT_SUP = 2;
        private const int CONST_HEADER_SIZE = 8;

        private readonly StandInServer FServer;
        private readonly TcpClient FClient;
        private readonly NetworkStream FStream;
        private readonly int FSpid;
        private readonly object FWriteLock = new object();
        private int FPacketSize = 4096;
        private byte FPacketId;
        private SqlSession FSql;
        private bool FRunning;
        private CancellationTokenSource FCancel;

        public TdsSession(StandInServer aServer, TcpClient aClient, int aSpid)
        {
            FServer = aServer;
            FClient = aClient;
            FStream = aClient.GetStream();
            FSpid = aSpid;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message = ReadMessage(out type);
                if (message == null || type != CONST_PACKET_PRELOGIN)
                {
                    return;
                }
                Send(PreloginResponse());
                message = ReadMessage(out type);
                if (message == null || type != CONST_PACKET_LOGIN7 || !Login(message))
                {
                    return;
                }
                while ((message = ReadMessage(out type)) != null)
                {
                    if (type == CONST_PACKET_ATTENTION)
                    {
                        Attention();
                    }
                    else if (type == CONST_PACKET_SQL_BATCH)
                    {
                        int headers = BitConverter.ToInt32(message, 0);   // ALL_HEADERS
                        StartBatch(Encoding.Unicode.GetString(message, headers, message.Length - headers));
                    }
                    else
                    {
                        // Any message other than a SQL batch, such as an RPC request, gets error
                        // 50000 in this stub, whereas SQL Server runs RPC requests too.
                        TokenWriter writer = new TokenWriter();
                        writer.Message(true, 50000, 16, "The stand-in takes SQL batches only.");
                        writer.Done(TokenWriter.CONST_DONE_ERROR, 0, 0);
                        Send(writer.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                FClient.Close();
            }
        }

        /// <summary>
        /// Reads one message, which may span several packets; null when the client has gone.
        /// </summary>
        private byte[] ReadMessage(out byte aType)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[CONST_HEADER_SIZE];
            aType = 0;
            do
            {
                if (FStream.ReadAtLeast(header, CONST_HEADER_SIZE, false) < CONST_HEADER_SIZE)
                {
                    return null;
                }
                aType = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - CONST_HEADER_SIZE];
                FStream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        /// <summary>
        /// Sends a reply split into packets of the agreed size.
        /// </summary>
        private void Send(byte[] aData)
        {
            lock (FWriteLock)
            {
                int offset = 0;
                do
                {
                    int length = Math.Min(FPacketSize - CONST_HEADER_SIZE, aData.Length - offset);
                    bool last = offset + length == aData.Length;
                    byte[] header = { CONST_PACKET_REPLY, (byte)(last ? 1 : 0), (byte)((length + CONST_HEADER_SIZE) >> 8), (byte)(length + CONST_HEADER_SIZE),
                                      (byte)(FSpid >> 8), (byte)FSpid, FPacketId++, 0 };
                    FStream.Write(header);
                    FStream.Write(aData, offset, length);
                    offset += length;
                }
                while (offset < aData.Length);
            }
        }

        /// <summary>
        /// VERSION 16.0.1000, ENCRYPTION not supported, INSTOPT and MARS off.
        /// </summary>
        private static byte[] PreloginResponse()
        {
            // Encryption is always answered as not supported, whatever the client asked, so the
            // login travels unencrypted; SQL Server can negotiate TLS at this step.
            byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { CONST_ENCRYPT_NOT_SUP }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            MemoryStream result = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                result.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            result.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                result.Write(option);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Checks LOGIN7 against the server's login; answers LOGINACK or ERROR 18456.
        /// </summary>
        private bool Login(byte[] aLogin)
        {
            string user = LoginString(aLogin, 40);
            byte[] password = new byte[BitConverter.ToUInt16(aLogin, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = aLogin[BitConverter.ToUInt16(aLogin, 44) + i] ^ 0xA5;
                password[i] = (byte)((b >> 4) | ((b & 0x0F) << 4));
            }
            TokenWriter writer = new TokenWriter();
            // Only the one login and password given at start are accepted; SQL Server checks its
            // own list of logins and can also take integrated authentication.
            if (!FServer.CheckLogin(user, Encoding.Unicode.GetString(password)))
            {
                writer.Message(true, 18456, 14, "Login failed for user '" + user + "'.");
                writer.Done(TokenWriter.CONST_DONE_ERROR, 0, 0);
                Send(writer.ToArray());
                return false;
            }
            string database = LoginString(aLogin, 68);
            FSql = new SqlSession(FServer, user, FSpid, database == "" ? "master" : database);
            // The client's requested packet size is taken as sent, with no range check, whereas
            // SQL Server keeps packet sizes between 512 and 32767 bytes.
            int packetSize = BitConverter.ToInt32(aLogin, 8);
            writer.LoginAck();
            writer.EnvChange(TokenWriter.CONST_ENV_DATABASE, FSql.Database, "master");
            writer.EnvChange(TokenWriter.CONST_ENV_PACKET_SIZE, packetSize.ToString(), FPacketSize.ToString());
            writer.Done(0, 0, 0);
            Send(writer.ToArray());
            FPacketSize = packetSize;
            return true;
        }

        /// <summary>
        /// A LOGIN7 string from its offset and length (in characters) at aPosition.
        /// </summary>
        private static string LoginString(byte[] aLogin, int aPosition)
        {
            return Encoding.Unicode.GetString(aLogin, BitConverter.ToUInt16(aLogin, aPosition), BitConverter.ToUInt16(aLogin, aPosition + 2) * 2);
        }

        /// <summary>
        /// Runs a batch on another thread, so that an attention can stop it.
        /// </summary>
        private void StartBatch(string aSql)
        {
            CancellationTokenSource cancel = new CancellationTokenSource();
            lock (FWriteLock)
            {
                FRunning = true;
                FCancel = cancel;
            }
            Task.Run(() =>
            {
                byte[] reply = FSql.RunBatch(aSql, cancel.Token);
                lock (FWriteLock)
                {
                    FRunning = false;
                    try
                    {
                        Send(cancel.IsCancellationRequested ? AttentionAck() : reply);
                    }
                    catch (IOException)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Stops the running batch, which then answers the attention; else answers it at once.
        /// </summary>
        private void Attention()
        {
            lock (FWriteLock)
            {
                if (FRunning)
                {
                    FCancel.Cancel();
                }
                else
                {
                    Send(AttentionAck());
                }
            }
        }

        private static byte[] AttentionAck()
        {
            TokenWriter writer = new TokenWriter();
            writer.Done(TokenWriter.CONST_DONE_ATTN, 0, 0);
            return writer.ToArray();
        }
    }
}
