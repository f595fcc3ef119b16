// Replacement for the OSCsharp library, which no package registry serves: just what TuioSample
// calls, writing OSC 1.0 binary messages.
using System;
using System.Collections.Generic;
using System.Text;

namespace OSCsharp.Data
{
    public class OscMessage
    {
        private string m_Address;
        private List<object> m_Data = new List<object>();

        public OscMessage(string address)
        {
            m_Address = address;
        }

        public void Append(int value)
        {
            m_Data.Add(value);
        }

        public void Append(float value)
        {
            m_Data.Add(value);
        }

        public void Append(string value)
        {
            m_Data.Add(value);
        }

        /// <summary>
        /// The address, a type-tag string and the arguments: int32 and float32 big-endian, strings
        /// NUL-ended and padded to 4 bytes.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            StringBuilder tags = new StringBuilder(",");
            List<byte> args = new List<byte>();
            foreach (object value in m_Data)
            {
                if (value is int)
                {
                    tags.Append('i');
                    WriteBigEndian(args, BitConverter.GetBytes((int)value));
                }
                else if (value is float)
                {
                    tags.Append('f');
                    WriteBigEndian(args, BitConverter.GetBytes((float)value));
                }
                else
                {
                    tags.Append('s');
                    WriteString(args, (string)value);
                }
            }
            WriteString(bytes, m_Address);
            WriteString(bytes, tags.ToString());
            bytes.AddRange(args);
            return bytes.ToArray();
        }

        internal static void WriteBigEndian(List<byte> bytes, byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }
            bytes.AddRange(value);
        }

        internal static void WriteString(List<byte> bytes, string value)
        {
            bytes.AddRange(Encoding.ASCII.GetBytes(value));
            // At least one NUL, then up to the next multiple of 4.
            do
            {
                bytes.Add(0);
            }
            while (bytes.Count % 4 != 0);
        }
    }
}
