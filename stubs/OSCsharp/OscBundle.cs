// Replacement for the OSCsharp library, which no package registry serves: just what TuioSample
// calls, writing an OSC 1.0 bundle.
using System;
using System.Collections.Generic;

namespace OSCsharp.Data
{
    public class OscBundle
    {
        private List<OscMessage> m_Messages = new List<OscMessage>();

        public void Append(OscMessage message)
        {
            m_Messages.Add(message);
        }

        /// <summary>
        /// "#bundle", the time tag 1 (immediately), then each message prefixed by its size.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            OscMessage.WriteString(bytes, "#bundle");
            OscMessage.WriteBigEndian(bytes, BitConverter.GetBytes(1L));
            foreach (OscMessage message in m_Messages)
            {
                byte[] data = message.ToByteArray();
                OscMessage.WriteBigEndian(bytes, BitConverter.GetBytes(data.Length));
                bytes.AddRange(data);
            }
            return bytes.ToArray();
        }
    }
}
