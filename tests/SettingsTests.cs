/*
 * Checks how settings are read and converted: LoadSeting over a generated config and register
 * file, ReadSetting on a bare config file, and the WorkData conversion helpers with bad and
 * boundary input. The last test reaches the private update cleanup of Program through reflection.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using Xunit;

namespace RybFermaPLCServer.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LoadSetingReadsTheSettingsAndTheEnabledRegisters()
        {
            // Sost "True" and "true" enable a register, while "False" and "1" do not, so the
            // expected ids are 1, 2 and 5. Lower-case "ascii" and "even" are expected to be
            // accepted. An empty TimerIntervalPLC is expected to give 1000, and an empty Debug to
            // leave Debug true.
            Assert.True(Plant.Load(Plant.Reg(1, "True", 1, 100, 1, 0) + Plant.Reg(2, "True", 3, 110, 2, 1) + Plant.Reg(3, "False", 1, 120, 4, 0)
                + Plant.Reg(4, "1", 1, 130, 4, 0) + Plant.Reg(5, "true", 1, 140, 4, 2),
                "ModbusProtocol=ascii", "portParity=even", "portStopBits=Two", "portBaudRate=9600", "TimerIntervalPLC=", "Debug="));

            Assert.Equal(TypeModbus.ASCII, WorkData.ModbusProtocol);
            Assert.Equal(Parity.Even, WorkData.PortParity);
            Assert.Equal(StopBits.Two, WorkData.PortStopBits);
            Assert.Equal(9600, WorkData.PortBaudRate);
            Assert.Equal(1000, WorkData.TimerInterval);
            Assert.True(WorkData.Debug);
            Assert.Equal(new[] { 1, 2, 5 }, WorkData.ListDataRegister.Select(r => r.Id));
            ModbusDataRegister reg = WorkData.ListDataRegister[1];
            // Register id 2 was given slaveId 3, register 110, TypeData 2 and TypeWriteRead 1;
            // TypeData 2 maps to dt_float_long and TypeWriteRead 1 to ReadWrite.
            Assert.Equal(new object[] { (byte)3, (ushort)110, TypeDataPLC.dt_float_long, TypeWriteReadPLC.ReadWrite },
                new object[] { reg.SlaveId, reg.Register, reg.TypeData, reg.TypeWriteRead });
            Assert.Equal(TypeWriteReadPLC.Write, WorkData.ListDataRegister[2].TypeWriteRead);
        }

        [Fact]
        public void LoadSetingWithoutRegisterFileLogsAnError()
        {
            // Load returns what LoadSeting returned, so a missing register file is expected to
            // give false and an empty register list.
            Assert.False(Plant.Load(null));
            Assert.Empty(WorkData.ListDataRegister);
            Assert.Contains("Отсутствует файл данных", Plant.Log("Error_RybFermaPLCServer.log"));
        }

        [Fact]
        public void ReadSettingFindsKeysAndFallsBackToTheExeConfig()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<configuration><appSettings><add key=\"ComPort\" value=\"COM7\" /></appSettings></configuration>");
            Assert.Equal("COM7", ConfigSettings.ReadSetting(file, "ComPort"));
            // A key that is not in the file gives "" rather than null or an exception.
            Assert.Equal("", ConfigSettings.ReadSetting(file, "Debug"));
            // The exe's own .config has no appSettings section.
            Assert.Throws<InvalidOperationException>(() => ConfigSettings.ReadSetting(file + ".missing", "ComPort"));
        }

        [Fact]
        public void ConversionsGiveTheirDefaultsForBadInput()
        {
            // Each helper falls back to its default instead of throwing. "12.5" is not an integer,
            // so it gives 7; DBNull gives 0; whitespace counts as empty.
            Assert.Equal(7, WorkData.ObjToInt("12.5", 7));
            Assert.Equal(0, WorkData.ObjToInt(DBNull.Value));
            Assert.Equal("x", WorkData.ObjToStr(" ", "x"));
            // "1" is not read as true, while "TRUE" is accepted in any case.
            Assert.False(WorkData.ObjToBoolean("1"));
            Assert.True(WorkData.ObjToBoolean("TRUE"));
            // Values outside the target range, -1 for ushort and 256 for byte, give 0 instead of
            // wrapping.
            Assert.Equal(0, WorkData.ObjToUInt16("-1"));
            Assert.Equal(0, WorkData.ObjToByte("256"));
            // TypeData codes are not in order of size: 4 is dt_word and 2 is dt_float_long, while
            // 3 matches nothing and gives None. An unknown TypeWriteRead such as 7 falls back to
            // Read.
            Assert.Equal(TypeDataPLC.dt_word, WorkData.ObjToTypeData("4"));
            Assert.Equal(TypeDataPLC.None, WorkData.ObjToTypeData("3"));
            Assert.Equal(TypeWriteReadPLC.ReadWrite, WorkData.ObjToTypeWriteRead("1"));
            Assert.Equal(TypeWriteReadPLC.Read, WorkData.ObjToTypeWriteRead("7"));
            Assert.Equal(TypeModbus.ASCII, WorkData.ObjToTypeModbus("1", TypeModbus.RTU));
            Assert.Equal(TypeModbus.RTU, WorkData.ObjToTypeModbus(null, TypeModbus.RTU));
        }

        [Fact]
        public void ParityAndStopBitsMapByNameAndNumber()
        {
            Assert.Equal(Parity.Mark, WorkData.ObjToParity("mark", Parity.None));
            // .NET's Parity.Even is 2, yet "2" with default Odd gives Odd, so number strings do
            // not follow the enum's values. Only the round trip through ParityToIntParity is
            // pinned down.
            Assert.Equal(Parity.Odd, WorkData.ObjToParity("2", Parity.Odd));
            Assert.Equal("SPACE", WorkData.ParityToStr(Parity.Space));
            Assert.Equal(Parity.Even, WorkData.IntParityToParity(WorkData.ParityToIntParity(Parity.Even)));
            Assert.Equal(StopBits.OnePointFive, WorkData.ObjToStopBits("OnePointFive", StopBits.One));
            Assert.Equal(StopBits.One, WorkData.ObjToStopBits("2", StopBits.One));
            Assert.Equal("TWO", WorkData.StopBitsToStr(StopBits.Two));
            // The helpers' numbering differs from .NET's StopBits enum, where Two is 2 and
            // OnePointFive is 3: here Two is 3 and 2 is OnePointFive.
            Assert.Equal(3, WorkData.StopBitsToIntStopBits(StopBits.Two));
            Assert.Equal(StopBits.OnePointFive, WorkData.IntStopBitsToStopBits(2));
        }

        [Fact]
        public void MainsCleanupDeletesTheOldUpdateFiles()
        {
            // A temp file stands in for the executable, with update leftovers beside it named by
            // suffix.
            string exe = Path.Combine(Path.GetTempPath(), "rybferma-" + Guid.NewGuid().ToString("N") + ".exe");
            string[] old = { ".old", ".update", ".old0", ".update19" };
            foreach (string suffix in old.Concat(new[] { "", ".old20" }))
                File.WriteAllText(exe + suffix, "");
            // DeleteOldUpdateFile is private and static, so it is called through reflection with
            // the exe path.
            typeof(ServiceSQL).Assembly.GetType("RybFermaPLCServer.Program")
                .GetMethod("DeleteOldUpdateFile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { exe });
            // The .old and .update suffixes, bare or numbered up to 19, are expected to be
            // removed, while the exe itself and ".old20" survive.
            Assert.All(old, suffix => Assert.False(File.Exists(exe + suffix)));
            Assert.True(File.Exists(exe) && File.Exists(exe + ".old20"));
        }
    }
}
