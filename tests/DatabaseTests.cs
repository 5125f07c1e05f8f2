/*
 * Exercises the service's database jobs with no PLC reachable, against a live MySQL database
 * reached through WorkData.ConnStrSQL. Each test starts with Plant.Load, which builds a fresh
 * settings folder and empties readdata and writedata, and then checks the tables and the log files
 * that the jobs leave behind.
 */
using Xunit;

namespace RybFermaPLCServer.Tests
{
    /// <summary>The jobs that need the database but no PLC.</summary>
    public class DatabaseTests
    {
        [Fact]
        public void StartWritesOneReaddataRowPerEnabledRegister()
        {
            // Register 2 has Sost False, so the expected readdata holds only ids 1 and 3. The
            // stray row id 9 and the queued writedata row are expected to be gone after start. The
            // 600000 interval keeps the timer's first cycle far beyond the test's span.
            Plant.Load(Plant.Reg(1, "True", 1, 100, 1, 0) + Plant.Reg(2, "False", 1, 110, 2, 0) + Plant.Reg(3, "True", 1, 120, 4, 2), "TimerIntervalPLC=600000");
            Plant.Sql("INSERT INTO readdata (id, Value) VALUES (9, 5); INSERT INTO writedata (id) VALUES (1)");
            TestService service = Plant.Service();

            service.StartService();
            Assert.Equal("1=0,0,0,0 3=0,0,0,0", Plant.Readdata());
            Assert.Equal(0, WorkData.CountWRITEDATA());
            Assert.Contains("Start server RybFermaPLCServer [OnStart]", Plant.Log("RybFermaService.log"));
            service.StopService();
        }

        [Fact]
        public void DebugWriteUpdatesReaddataAtOnceWithoutThePlc()
        {
            // ComPort names a path that does not exist, so the empty error log at the end shows
            // that debug mode never reached for a serial port.
            Plant.Load(Plant.Reg(1, "True", 1, 100, 2, 0), "Debug=true", "ComPort=/tmp/rybferma/none");
            Plant.Sql("INSERT INTO readdata (id, Value) VALUES (1, 5); INSERT INTO writedata (id) VALUES (1)");
            WorkData.SqlClearData();
            Assert.Equal("1=5,0,0,0", Plant.Readdata());
            Assert.Equal(0, WorkData.CountWRITEDATA());

            // In debug mode the queued Value 7 and Value2 8 are expected to land in readdata row 1
            // as 7,8,0,0, and the queue is expected to be emptied.
            Plant.Sql("INSERT INTO writedata (id, slaveId, Register, TypeData, Value, Value2) VALUES (1, 1, 100, 2, 7, 8)");
            WorkData.ReadModbus_To_WriteSql();
            WorkData.ReadSql_To_WriteModbus();
            Assert.Equal("1=7,8,0,0", Plant.Readdata());
            Assert.Equal(0, WorkData.CountWRITEDATA());
            Assert.Equal("", Plant.Log("Error_RybFermaPLCServer.log"));
        }

        [Fact]
        public void UnreachableDatabaseIsLogged()
        {
            Plant.Load("");
            // Port 1 stands for a server that refuses the connection, so the job has to catch the
            // failure and log it rather than throw.
            WorkData.ConnStrSQL = WorkData.ConnStrSQL.Replace("port=3306", "port=1");
            WorkData.ReadSql_To_WriteModbus();
            Assert.Contains("Ошибка ReadSql_To_WriteModbus", Plant.Log("Error_RybFermaPLCServer.log"));
        }
    }
}
