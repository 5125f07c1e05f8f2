// Stands in for the fish farm's PLC, a device: a Modbus slave on one end of the virtual serial
// line. It answers read holding registers (03), write single register (06) and write
// multiple registers (16) from one register table, in the framing (RTU or ASCII) that each
// request came in; other functions get an exception reply, and other slave addresses silence.
// Usage: mono PlcStandIn.exe PORT SLAVE[,SLAVE...] [REGISTER=VALUE ...]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Modbus.Data;
using Modbus.IO;

namespace PlcStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            byte[] slaves = args[1].Split(',').Select(byte.Parse).ToArray();
            DataStore store = new DataStore();
            foreach (string preset in args.Skip(2))
            {
                string[] pair = preset.Split('=');
                store.HoldingRegisters[ushort.Parse(pair[0])] = ushort.Parse(pair[1]);
            }
            ModbusSerialTransport rtu = new ModbusRtuTransport(null), ascii = new ModbusAsciiTransport(null);
            using (SerialPort port = new SerialPort(args[0]))
            {
                port.Open();
                Console.WriteLine("PLC stand-in on {0}, slaves {1}", args[0], args[1]);
                while (true)
                {
                    // A frame ends with a pause on the line, as in Modbus RTU.
                    port.ReadTimeout = SerialPort.InfiniteTimeout;
                    List<byte> frame = new List<byte> { (byte)port.ReadByte() };
                    port.ReadTimeout = 20;
                    try
                    {
                        while (true)
                            frame.Add((byte)port.ReadByte());
                    }
                    catch (TimeoutException) { }

                    ModbusSerialTransport framing = frame[0] == ':' ? ascii : rtu;
                    byte[] request = framing.ParseFrame(frame.ToArray());
                    if (request == null || request.Length < 6 || !slaves.Contains(request[0]))
                        continue;
                    byte[] reply = Answer(store, request);
                    byte[] answer = framing.BuildFrame(reply);
                    port.Write(answer, 0, answer.Length);
                    Console.WriteLine("{0} slave {1} function {2} register {3}: {4}", framing == ascii ? "ASCII" : "RTU",
                        request[0], request[1], request[2] << 8 | request[3], BitConverter.ToString(reply));
                }
            }
        }

        static byte[] Answer(DataStore store, byte[] request)
        {
            byte function = request[1];
            int start = request[2] << 8 | request[3];
            int value = request[4] << 8 | request[5];
            ushort[] registers = store.HoldingRegisters;
            try
            {
                switch (function)
                {
                    case 3:
                        byte[] reply = new byte[3 + 2 * value];
                        reply[0] = request[0];
                        reply[1] = function;
                        reply[2] = (byte)(2 * value);
                        for (int i = 0; i < value; i++)
                        {
                            reply[3 + 2 * i] = (byte)(registers[start + i] >> 8);
                            reply[4 + 2 * i] = (byte)registers[start + i];
                        }
                        return reply;
                    case 6:
                        registers[start] = (ushort)value;
                        return request;
                    case 16:
                        for (int i = 0; i < value; i++)
                            registers[start + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                        return request.Take(6).ToArray();
                    default:
                        return new byte[] { request[0], (byte)(function | 0x80), 1 };     // illegal function
                }
            }
            catch (IndexOutOfRangeException)
            {
                return new byte[] { request[0], (byte)(function | 0x80), 2 };     // illegal data address
            }
        }
    }
}
