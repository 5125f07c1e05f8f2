// Stands in for NModbus4's Modbus.Device: a Modbus master on a serial line, RTU or ASCII, with the
// requests that the service sends (function codes 03, 06 and 16).
using System.IO;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ModbusSerialTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private ModbusSerialMaster(ModbusSerialTransport transport)
        {
            Transport = transport;
        }

        public ModbusSerialTransport Transport { get; }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(streamResource));
        }

        public static ModbusSerialMaster CreateAscii(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(new ModbusAsciiTransport(streamResource));
        }

        /// <summary>
        /// There is no count check here, unlike NModbus4, which throws ArgumentException for
        /// numberOfPoints outside 1 to 125 before sending.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = Transport.UnicastMessage(slaveAddress, Pdu(3, startAddress, numberOfPoints, 0));
            if (reply[2] != 2 * numberOfPoints || reply.Length != 3 + 2 * numberOfPoints)
                throw new IOException("Modbus reply with a wrong register count");
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            byte[] pdu = Pdu(6, registerAddress, value, 0);
            CheckEcho(Transport.UnicastMessage(slaveAddress, pdu), pdu);
        }

        /// <summary>
        /// NModbus4 rejects null data or more than 123 registers before sending; this stub sends
        /// whatever length it is given.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = Pdu(16, startAddress, (ushort)data.Length, 1 + 2 * data.Length);
            pdu[5] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(data[i] >> 8);
                pdu[7 + 2 * i] = (byte)data[i];
            }
            CheckEcho(Transport.UnicastMessage(slaveAddress, pdu), pdu);
        }

        /// <summary>Function code, two big-endian words, then room for extra bytes.</summary>
        private static byte[] Pdu(byte function, ushort first, ushort second, int extra)
        {
            byte[] pdu = new byte[5 + extra];
            pdu[0] = function;
            pdu[1] = (byte)(first >> 8);
            pdu[2] = (byte)first;
            pdu[3] = (byte)(second >> 8);
            pdu[4] = (byte)second;
            return pdu;
        }

        /// <summary>Writes are answered with the function, address and value or count of the request.</summary>
        private static void CheckEcho(byte[] reply, byte[] pdu)
        {
            if (reply.Length != 6)
                throw new IOException("Modbus reply with a wrong length");
            for (int i = 1; i < 5; i++)
                if (reply[1 + i] != pdu[i])
                    throw new IOException("Modbus reply that does not confirm the write");
        }
    }
}
