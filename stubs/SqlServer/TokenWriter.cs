// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Writes the TDS tokens of one reply.
    /// </summary>
    internal class TokenWriter
    {
        public const ushort CONST_DONE_MORE = 0x01;
        public const ushort CONST_DONE_ERROR = 0x02;
        public const ushort CONST_DONE_COUNT = 0x10;
        public const ushort CONST_DONE_ATTN = 0x20;
        public const ushort CONST_CMD_SELECT = 0xC1;
        public const ushort CONST_CMD_DML = 0xC3;
        public const byte CONST_ENV_DATABASE = 1;
        public const byte CONST_ENV_PACKET_SIZE = 4;

        private readonly MemoryStream FStream = new MemoryStream();
        private readonly BinaryWriter FWriter;
        private long FLastDone = -1;

        public TokenWriter()
        {
            FWriter = new BinaryWriter(FStream, Encoding.Unicode);
        }

        /// <summary>
        /// The reply; its last DONE is made the final one.
        /// </summary>
        public byte[] ToArray()
        {
            if (FLastDone < 0)
            {
                Done(0, 0, 0);
            }
            byte[] result = FStream.ToArray();
            result[FLastDone + 1] &= unchecked((byte)~CONST_DONE_MORE);
            return result;
        }

        /// <summary>
        /// A string with a one-byte length in characters.
        /// </summary>
        public void BVarchar(string aText)
        {
            FWriter.Write((byte)aText.Length);
            FWriter.Write(Encoding.Unicode.GetBytes(aText));
        }

        /// <summary>
        /// Writes a token whose body starts with its length.
        /// </summary>
        private void LengthToken(byte aToken, Action<TokenWriter> aBody)
        {
            TokenWriter body = new TokenWriter();
            aBody(body);
            FWriter.Write(aToken);
            FWriter.Write((ushort)body.FStream.Length);
            FWriter.Write(body.FStream.ToArray());
        }

        /// <summary>
        /// LOGINACK: TDS 7.4, Microsoft SQL Server 16.0.1000.
        /// </summary>
        public void LoginAck()
        {
            LengthToken(0xAD, aBody =>
            {
                aBody.FWriter.Write((byte)1);
                aBody.FWriter.Write(new byte[] { 0x74, 0, 0, 4 });
                aBody.BVarchar("Microsoft SQL Server");
                aBody.FWriter.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            });
        }

        public void EnvChange(byte aType, string aNewValue, string aOldValue)
        {
            LengthToken(0xE3, aBody =>
            {
                aBody.FWriter.Write(aType);
                aBody.BVarchar(aNewValue);
                aBody.BVarchar(aOldValue);
            });
        }

        /// <summary>
        /// An ERROR or an INFO token.
        /// </summary>
        public void Message(bool aError, int aNumber, byte aClass, string aText)
        {
            LengthToken(aError ? (byte)0xAA : (byte)0xAB, aBody =>
            {
                aBody.FWriter.Write(aNumber);
                aBody.FWriter.Write((byte)1);
                aBody.FWriter.Write(aClass);
                aBody.FWriter.Write((ushort)aText.Length);
                aBody.FWriter.Write(Encoding.Unicode.GetBytes(aText));
                aBody.BVarchar("STANDIN");
                aBody.BVarchar("");
                aBody.FWriter.Write(1);
            });
        }

        /// <summary>
        /// DONE; every one but the last of the reply has DONE_MORE.
        /// </summary>
        public void Done(ushort aStatus, ushort aCurCmd, long aRowCount)
        {
            FLastDone = FStream.Position;
            FWriter.Write((byte)0xFD);
            FWriter.Write((ushort)(aStatus | CONST_DONE_MORE));
            FWriter.Write(aCurCmd);
            FWriter.Write(aRowCount);
        }

        /// <summary>
        /// COLMETADATA and a ROW for each row.
        /// </summary>
        public void ResultSet(ResultSet aSet)
        {
            FWriter.Write((byte)0x81);
            FWriter.Write((ushort)aSet.Columns.Count);
            foreach (Column column in aSet.Columns)
            {
                FWriter.Write(0);                 // UserType
                FWriter.Write((ushort)1);         // Flags: nullable
                column.WriteTypeInfo(FWriter);
                BVarchar(column.Name.Length > 128 ? column.Name.Substring(0, 128) : column.Name);
            }
            foreach (object[] row in aSet.Rows)
            {
                FWriter.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    aSet.Columns[i].WriteValue(FWriter, row[i]);
                }
            }
        }
    }
}
