using System.Threading;
using Xunit;

namespace RybFermaPLCServer.Tests
{
    /// <summary>The jobs that talk to the PLC stand-in on the virtual serial line.</summary>
    public class PlcTests
    {
        [Fact]
        public void PollWritesChangedValuesOfReadableRegisters()
        {
            // TypeData 1, 2 and 4 are expected to read one, two and four words, and TypeWriteRead
            // 0 and 1 to be polled. Row 4, with TypeWriteRead 2, keeps zeros although the PLC
            // holds 41.
            Plant.Load(Plant.Reg(1, "True", 1, 200, 1, 0) + Plant.Reg(2, "True", 1, 210, 2, 1) + Plant.Reg(3, "True", 1, 220, 4, 0) + Plant.Reg(4, "True", 1, 230, 1, 2));
            Plant.PlcWrite(200, 11, 12);
            Plant.PlcWrite(210, 21, 22, 23);
            Plant.PlcWrite(220, 31, 32, 33, 34);
            Plant.PlcWrite(230, 41);
            WorkData.SetRegistersData();

            WorkData.ReadModbus_To_WriteSql();
            // Worked result: registers 200 to 201 hold 11 and 12, but TypeData 1 takes only 11, so
            // row 1 is 11,0,0,0. Row 3 takes all four words, 31 to 34.
            Assert.Equal("1=11,0,0,0 2=21,22,0,0 3=31,32,33,34 4=0,0,0,0", Plant.Readdata());

            // The PLC still holds 11: the changed row is not written again.
            Plant.Sql("UPDATE readdata SET Value = 5 WHERE id = 1");
            WorkData.ReadModbus_To_WriteSql();
            Assert.Equal("1=5,0,0,0 2=21,22,0,0 3=31,32,33,34 4=0,0,0,0", Plant.Readdata());
        }

        [Fact]
        public void AsciiPollReadsTheRegisters()
        {
            Plant.Load(Plant.Reg(1, "True", 1, 250, 2, 0), "ModbusProtocol=ASCII");
            // 0x1234 is 4660 and 0xABCD is 43981, so the words are expected in readdata unsigned
            // and in register order.
            Plant.PlcWrite(250, 0x1234, 0xABCD);
            WorkData.ReadModbus_To_WriteSql();
            Assert.Equal("1=4660,43981,0,0", Plant.Readdata());
        }

        [Fact]
        public void WriteQueueReachesThePlcAndIsDeleted()
        {
            Plant.Load("");
            Plant.PlcWrite(300, new ushort[40]);
            // The 9s sit past each row's TypeData count. The reads below expect them to be left
            // out: TypeData 1 and 0 write one word, 2 writes two and 4 writes four.
            Plant.Sql("INSERT INTO writedata (slaveId, Register, TypeData, Value, Value2, Value3, Value4) VALUES "
                + "(1, 300, 1, 1, 9, 9, 9), (1, 310, 2, 2, 3, 9, 9), (1, 320, 4, 4, 5, 6, 7), (1, 330, 0, 8, 9, 9, 9)");

            WorkData.ReadSql_To_WriteModbus();
            Assert.Equal(new ushort[] { 1, 0 }, Plant.PlcRead(300, 2));
            Assert.Equal(new ushort[] { 2, 3, 0 }, Plant.PlcRead(310, 3));
            Assert.Equal(new ushort[] { 4, 5, 6, 7, 0 }, Plant.PlcRead(320, 5));
            Assert.Equal(new ushort[] { 8, 0 }, Plant.PlcRead(330, 2));
            Assert.Equal(0, WorkData.CountWRITEDATA());
        }

        [Fact]
        public void BitWriteSetsAndClearsOneBitAndKeepsTheOthers()
        {
            Plant.Load("");
            // Worked bits: setting NumBit 3 turns register 400 from 0x8001 into 0x8009. NumBit 53
            // is 3*16+5, so it is bit 5 of register 403 and gives 0x8021. Clearing restores 0x8001
            // in both, and registers 401 and 402 stay 0.
            Plant.PlcWrite(400, 0x8001, 0, 0, 0x8001);
            foreach (int valueBit in new[] { 1, 0 })
            {
                Plant.Sql("INSERT INTO writedata (slaveId, Register, TypeData, BitSeting, NumBit, ValueBit) VALUES "
                    + string.Format("(1, 400, 0, 1, 3, {0}), (1, 400, 0, 1, 53, {0})", valueBit));
                WorkData.ReadSql_To_WriteModbus();
                Assert.Equal(valueBit == 1 ? new ushort[] { 0x8009, 0, 0, 0x8021 } : new ushort[] { 0x8001, 0, 0, 0x8001 }, Plant.PlcRead(400, 4));
            }
            Assert.Equal(0, WorkData.CountWRITEDATA());
        }

        [Fact]
        public void StopDrainsTheWriteQueue()
        {
            Plant.Load("");
            // No StartService runs first, so the stop itself has to send the queued row.
            TestService service = Plant.Service();
            Plant.PlcWrite(340, 0);
            Plant.Sql("INSERT INTO writedata (slaveId, Register, TypeData, Value) VALUES (1, 340, 1, 77)");

            service.StopService();
            Assert.Equal(new ushort[] { 77 }, Plant.PlcRead(340, 1));
            Assert.Equal(0, WorkData.CountWRITEDATA());
            Assert.Contains("Stop server RybFermaPLCServer [onStop]", Plant.Log("RybFermaService.log"));
        }

        [Fact]
        public void StopDuringATickWaitsForItAndEndsTheCycles()
        {
            // Each tick waits 600 ms on the silent slave 9, so the stop comes while one runs.
            Plant.Load(Plant.Reg(1, "True", 9, 200, 1, 0), "TimerIntervalPLC=50", "ReadTimeoutPLC=600");
            TestService service = Plant.Service();
            service.StartService();
            // 400 ms lets the 50 ms timer start a tick that is still waiting out its 600 ms
            // timeout.
            Thread.Sleep(400);

            service.StopService();
            Assert.Contains("Ошибка ReadModbusRegister", Plant.Log("Error_RybFermaPLCServer.log"));
            // This row is queued after the stop has returned. 1500 ms covers many 50 ms intervals,
            // so a queue still holding one row shows that no cycle ran after the stop.
            Plant.Sql("INSERT INTO writedata (slaveId, Register, TypeData, Value) VALUES (1, 350, 1, 78)");
            Thread.Sleep(1500);
            Assert.Equal(1, WorkData.CountWRITEDATA());
        }

        [Fact]
        public void SilentSlaveIsLoggedAndKeepsTheLastValues()
        {
            // Slave 9 never answers. The poll is expected to log the timeout and leave the earlier
            // 42 in readdata rather than overwrite it.
            Plant.Load(Plant.Reg(1, "True", 9, 200, 1, 0));
            Plant.Sql("INSERT INTO readdata (id, Value) VALUES (1, 42)");
            WorkData.ReadModbus_To_WriteSql();
            Assert.Equal("1=42,0,0,0", Plant.Readdata());
            Assert.Contains("Ошибка ReadModbusRegister", Plant.Log("Error_RybFermaPLCServer.log"));
        }
    }
}
