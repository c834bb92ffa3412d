// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// A result column: its SQL Server type, and how its TYPE_INFO and values are written.
    /// </summary>
    internal class Column
    {
        private const int CONST_MAX = -1;
        private const int CONST_MAX_NVARCHAR = 4000;
        /// <summary>
        /// Every text column carries this one collation in this stub, whatever the database's,
        /// unlike SQL Server, which sends each column's own collation.
        /// </summary>
        private static readonly byte[] CONST_COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        private static readonly DateTime CONST_DATETIME_BASE = new DateTime(1900, 1, 1);
        private static readonly Dictionary<string, int> CONST_INTEGER_SIZES = new Dictionary<string, int> { { "int", 4 }, { "bigint", 8 }, { "smallint", 2 }, { "tinyint", 1 } };
        private static readonly Dictionary<string, byte> CONST_TDS_TYPES = new Dictionary<string, byte>
        {
            { "int", 0x26 }, { "bigint", 0x26 }, { "smallint", 0x26 }, { "tinyint", 0x26 }, { "bit", 0x68 }, { "float", 0x6D }, { "real", 0x6D },
            { "decimal", 0x6A }, { "numeric", 0x6C }, { "datetime", 0x6F }, { "char", 0xAF }, { "varchar", 0xA7 }, { "nchar", 0xEF },
            { "nvarchar", 0xE7 }, { "binary", 0xAD }, { "varbinary", 0xA5 }
        };

        public readonly string Name;
        public readonly string Type;
        public int Length;
        public byte Precision = 18;
        public byte Scale;

        public Column(string aName, string aType, int aLength)
        {
            Name = aName;
            // A real column is kept and sent as the 8-byte float in this stub, unlike SQL Server,
            // which sends real as a 4-byte floating value.
            Type = aType == "real" ? "float" : aType;
            Length = aLength;
        }

        /// <summary>
        /// The column of a SQLite declared type, or null where the type is not one of SQL Server's.
        /// </summary>
        public static Column Declared(string aName, string aDeclaredType)
        {
            Match m = Regex.Match(aDeclaredType ?? "", @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            string type = m.Groups[1].Value.ToLowerInvariant();
            if (!CONST_TDS_TYPES.ContainsKey(type))
            {
                return null;
            }
            string size = m.Groups[2].Value;
            Column column = new Column(aName, type, size == "" ? 1 : size.ToLowerInvariant() == "max" ? CONST_MAX : int.Parse(size));
            if (size != "")
            {
                column.Precision = (byte)Math.Min(column.Length, 38);
            }
            column.Scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0;
            return column;
        }

        /// <summary>
        /// The column of an expression, from its values: integer int (bigint past int's range),
        /// real float, text nvarchar, blob varbinary.
        /// </summary>
        public static Column FromValues(string aName, List<object[]> aRows, int aIndex)
        {
            string type = "int";
            int length = 1;
            foreach (object[] row in aRows)
            {
                object value = row[aIndex];
                if (value is long && (long)value != (int)(long)value)
                {
                    type = "bigint";
                }
                else if (value is double)
                {
                    type = "float";
                }
                else if (value is string || value is byte[])
                {
                    type = value is string ? "nvarchar" : "varbinary";
                    length = Math.Max(length, value is string ? ((string)value).Length : ((byte[])value).Length);
                }
            }
            return new Column(aName, type, length);
        }

        /// <summary>
        /// Text over 4000 characters makes nvarchar nvarchar(max).
        /// </summary>
        public void Widen(object aValue)
        {
            // A column's length changes here with the values returned, unlike SQL Server, where a
            // result column's type comes from the query and not from the data.
            if (Type == "nvarchar" && aValue is string && ((string)aValue).Length > CONST_MAX_NVARCHAR)
            {
                Length = CONST_MAX;
            }
        }

        private bool IsText
        {
            get { return Type.EndsWith("char"); }
        }

        private bool IsUnicode
        {
            get { return Type.StartsWith("n"); }
        }

        private bool IsFixed
        {
            get { return Type == "char" || Type == "nchar" || Type == "binary"; }
        }

        private bool IsSized
        {
            get { return IsText || Type.EndsWith("binary"); }
        }

        /// <summary>
        /// Converts a SQLite value to this column's type.
        /// </summary>
        public object Convert(object aValue)
        {
            if (aValue == null || aValue is DBNull)
            {
                return DBNull.Value;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (Type)
            {
                case "bit":
                    return System.Convert.ToInt64(aValue, inv) != 0;
                case "float":
                    return System.Convert.ToDouble(aValue, inv);
                case "decimal":
                case "numeric":
                    return System.Convert.ToDecimal(aValue, inv);
                case "datetime":
                    return DateTime.Parse(System.Convert.ToString(aValue, inv), inv);
            }
            if (CONST_INTEGER_SIZES.ContainsKey(Type))
            {
                return System.Convert.ToInt64(aValue, inv);
            }
            if (IsText)
            {
                return aValue is byte[] ? Encoding.UTF8.GetString((byte[])aValue) : System.Convert.ToString(aValue, inv);
            }
            return aValue is byte[] ? aValue : Encoding.UTF8.GetBytes(System.Convert.ToString(aValue, inv));
        }

        /// <summary>
        /// TYPE_INFO of COLMETADATA.
        /// </summary>
        public void WriteTypeInfo(BinaryWriter aWriter)
        {
            aWriter.Write(CONST_TDS_TYPES[Type]);
            if (IsSized)
            {
                aWriter.Write((ushort)(Length == CONST_MAX ? 0xFFFF : IsUnicode ? Length * 2 : Length));
                if (IsText)
                {
                    aWriter.Write(CONST_COLLATION);
                }
            }
            else if (Type == "decimal" || Type == "numeric")
            {
                // Decimal and numeric TYPE_INFO and values always take the 17-byte form in this
                // stub, whatever the precision, unlike SQL Server, which uses 5, 9, 13 or 17 bytes
                // by precision.
                aWriter.Write(new byte[] { 17, Precision, Scale });
            }
            else
            {
                aWriter.Write((byte)FixedSize());
            }
        }

        private int FixedSize()
        {
            int size;
            return CONST_INTEGER_SIZES.TryGetValue(Type, out size) ? size : Type == "bit" ? 1 : 8;
        }

        /// <summary>
        /// One value of a ROW.
        /// </summary>
        public void WriteValue(BinaryWriter aWriter, object aValue)
        {
            if (IsSized)
            {
                WriteBytes(aWriter, aValue is DBNull ? null : Bytes(aValue));
                return;
            }
            if (aValue is DBNull)
            {
                aWriter.Write((byte)0);
                return;
            }
            if (Type == "decimal" || Type == "numeric")
            {
                decimal value = (decimal)aValue;
                int[] bits = decimal.GetBits(Math.Round(Math.Abs(value) * (decimal)Math.Pow(10, Scale)));
                aWriter.Write((byte)17);
                aWriter.Write((byte)(value < 0 ? 0 : 1));
                aWriter.Write(bits[0]);
                aWriter.Write(bits[1]);
                aWriter.Write(bits[2]);
                aWriter.Write(0);
                return;
            }
            aWriter.Write((byte)FixedSize());
            if (Type == "datetime")
            {
                DateTime value = (DateTime)aValue;
                aWriter.Write((int)Math.Floor((value - CONST_DATETIME_BASE).TotalDays));
                aWriter.Write((int)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (Type == "float")
            {
                aWriter.Write((double)aValue);
            }
            else if (Type == "bit")
            {
                aWriter.Write((bool)aValue);
            }
            else
            {
                aWriter.Write(BitConverter.GetBytes((long)aValue), 0, FixedSize());
            }
        }

        /// <summary>
        /// The bytes of a text or binary value, padded for char, nchar and binary.
        /// </summary>
        private byte[] Bytes(object aValue)
        {
            if (IsText)
            {
                string text = (string)aValue;
                text = IsFixed ? text.PadRight(Length) : text;
                return IsUnicode ? Encoding.Unicode.GetBytes(text) : Encoding.Latin1.GetBytes(text);
            }
            byte[] bytes = (byte[])aValue;
            if (IsFixed && bytes.Length < Length)
            {
                Array.Resize(ref bytes, Length);
            }
            return bytes;
        }

        /// <summary>
        /// A sized value: USHORT length, or for max a PLP stream in one chunk; null for NULL.
        /// </summary>
        private void WriteBytes(BinaryWriter aWriter, byte[] aBytes)
        {
            if (Length != CONST_MAX)
            {
                aWriter.Write(aBytes == null ? (ushort)0xFFFF : (ushort)aBytes.Length);
                aWriter.Write(aBytes ?? new byte[0]);
            }
            else if (aBytes == null)
            {
                aWriter.Write(ulong.MaxValue);
            }
            else
            {
                aWriter.Write((ulong)aBytes.Length);
                if (aBytes.Length > 0)
                {
                    aWriter.Write(aBytes.Length);
                    aWriter.Write(aBytes);
                }
                aWriter.Write(0);
            }
        }
    }
}
