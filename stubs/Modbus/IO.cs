// Stands in for NModbus4's Modbus.IO: the stream that a transport talks through, and the RTU and
// ASCII framing of Modbus serial messages (address, PDU, checksum).
using System;
using System.IO;
using System.Text;

namespace Modbus.IO
{
    public interface IStreamResource
    {
        int ReadTimeout { get; set; }
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    public abstract class ModbusSerialTransport
    {
        internal ModbusSerialTransport(IStreamResource streamResource)
        {
            StreamResource = streamResource;
        }

        internal IStreamResource StreamResource { get; }

        /// <summary>Milliseconds to wait for a reply; a slave that stays silent ends in the port's TimeoutException.</summary>
        public int ReadTimeout
        {
            get { return StreamResource.ReadTimeout; }
            set { StreamResource.ReadTimeout = value; }
        }

        /// <summary>Sends address + pdu to one slave and returns its checked reply (address, function, data).</summary>
        internal byte[] UnicastMessage(byte slaveAddress, byte[] pdu)
        {
            // Only one attempt is made here, while NModbus4's transport retries a failed request
            // (three retries by default); a timeout or bad reply ends the call at once.
            byte[] message = new byte[pdu.Length + 1];
            message[0] = slaveAddress;
            Array.Copy(pdu, 0, message, 1, pdu.Length);
            byte[] frame = BuildFrame(message);
            StreamResource.Write(frame, 0, frame.Length);

            byte[] reply = ReadReply();
            if (reply == null)
                throw new IOException("Modbus reply with a bad checksum");
            if (reply.Length < 3 || reply[0] != slaveAddress || (reply[1] & 0x7F) != pdu[0])
                throw new IOException("Modbus reply from another slave or function");
            // An exception reply surfaces as IOException here; NModbus4 throws SlaveException,
            // which carries the slave's exception code.
            if ((reply[1] & 0x80) != 0)
                throw new IOException(string.Format("Modbus exception reply: function {0}, exception code {1}", pdu[0], reply[2]));
            return reply;
        }

        public abstract byte[] BuildFrame(byte[] message);

        /// <summary>Returns the message of a frame, or null when its checksum is wrong.</summary>
        public abstract byte[] ParseFrame(byte[] frame);

        internal abstract byte[] ReadReply();

        internal byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;)
                done += StreamResource.Read(buffer, done, count - done);
            return buffer;
        }
    }

    public class ModbusRtuTransport : ModbusSerialTransport
    {
        public ModbusRtuTransport(IStreamResource streamResource) : base(streamResource) { }

        private static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public override byte[] BuildFrame(byte[] message)
        {
            byte[] frame = new byte[message.Length + 2];
            Array.Copy(message, frame, message.Length);
            ushort crc = Crc16(message, message.Length);
            frame[message.Length] = (byte)(crc & 0xFF);
            frame[message.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        public override byte[] ParseFrame(byte[] frame)
        {
            if (frame.Length < 4)
                return null;
            int length = frame.Length - 2;
            ushort crc = Crc16(frame, length);
            if (frame[length] != (byte)(crc & 0xFF) || frame[length + 1] != (byte)(crc >> 8))
                return null;
            byte[] message = new byte[length];
            Array.Copy(frame, message, length);
            return message;
        }

        internal override byte[] ReadReply()
        {
            byte[] head = ReadExactly(3);
            int rest;
            if ((head[1] & 0x80) != 0)
                rest = 2;                 // exception code already read, CRC follows
            else if (head[1] <= 4)
                rest = head[2] + 2;       // byte count, data, CRC
            else
                rest = 5;                 // address/value echo (3 more bytes), CRC
            byte[] tail = ReadExactly(rest);
            byte[] frame = new byte[head.Length + tail.Length];
            head.CopyTo(frame, 0);
            tail.CopyTo(frame, head.Length);
            return ParseFrame(frame);
        }
    }

    public class ModbusAsciiTransport : ModbusSerialTransport
    {
        public ModbusAsciiTransport(IStreamResource streamResource) : base(streamResource) { }

        private static byte Lrc(byte[] data)
        {
            byte sum = 0;
            foreach (byte b in data)
                sum += b;
            return (byte)(-sum);
        }

        public override byte[] BuildFrame(byte[] message)
        {
            StringBuilder text = new StringBuilder(":");
            foreach (byte b in message)
                text.Append(b.ToString("X2"));
            text.Append(Lrc(message).ToString("X2")).Append("\r\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        public override byte[] ParseFrame(byte[] frame)
        {
            string text = Encoding.ASCII.GetString(frame);
            if (!text.StartsWith(":") || !text.EndsWith("\r\n") || text.Length % 2 != 1 || text.Length < 9)
                return null;
            byte[] data = new byte[(text.Length - 3) / 2];
            try
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = Convert.ToByte(text.Substring(1 + 2 * i, 2), 16);
            }
            catch (FormatException)
            {
                return null;
            }
            byte[] message = new byte[data.Length - 1];
            Array.Copy(data, message, message.Length);
            return Lrc(message) == data[data.Length - 1] ? message : null;
        }

        internal override byte[] ReadReply()
        {
            MemoryStream frame = new MemoryStream();
            byte last = 0;
            while (last != '\n')
            {
                last = ReadExactly(1)[0];
                frame.WriteByte(last);
            }
            return ParseFrame(frame.ToArray());
        }
    }
}
