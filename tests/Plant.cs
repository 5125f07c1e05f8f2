using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Xml;
using Modbus.Device;
using Modbus.Serial;
using MySql.Data.MySqlClient;
using RybFermaPLCServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RybFermaPLCServer.Tests
{
    /// <summary>The service's surroundings for one test: its folder, database, PLC and logs.</summary>
    static class Plant
    {
        /// <summary>
        /// Set by each Load; Service and Log read it, so they refer to the folder of the last Load.
        /// </summary>
        public static string Dir;

        /// <summary>
        /// One &lt;Registers&gt; element with the DSDB columns, for example Reg(1, "True", 1, 100,
        /// 1, 0) gives id 1, Sost True, slaveId 1, Register 100, TypeData 1, TypeWriteRead 0.
        /// Callers concatenate several calls, and Load wraps the result in &lt;DSDB&gt;.
        /// </summary>
        public static string Reg(int id, string sost, int slaveId, int register, int typeData, int typeWriteRead)
        {
            return string.Format("<Registers><id>{0}</id><Sost>{1}</Sost><slaveId>{2}</slaveId><Register>{3}</Register><TypeData>{4}</TypeData><TypeWriteRead>{5}</TypeWriteRead></Registers>",
                id, sost, slaveId, register, typeData, typeWriteRead);
        }

        /// <summary>
        /// A fresh AppDir with the shipped RybFerma.config (changed by "key=value" settings) and the
        /// given registers (no register file when null); empty tables; then LoadSeting.
        /// </summary>
        public static bool Load(string registers, params string[] settings)
        {
            // The Guid in "N" format, 32 hex digits without dashes, gives every Load its own
            // folder, so no files carry over between tests.
            Dir = Path.Combine(Path.GetTempPath(), "rybferma-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "DataLog"));
            Directory.CreateDirectory(Path.Combine(Dir, "Data"));
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RybFerma.config"));
            foreach (string setting in settings)
            {
                // The setting is split at its first '=', so "TimerIntervalPLC=" sets an empty
                // value. The key must already exist in the shipped config, or SelectSingleNode
                // returns null and SetAttribute throws NullReferenceException.
                int eq = setting.IndexOf('=');
                ((XmlElement)config.SelectSingleNode("//add[@key='" + setting.Substring(0, eq) + "']")).SetAttribute("value", setting.Substring(eq + 1));
            }
            config.Save(Path.Combine(Dir, "RybFerma.config"));
            // A null argument writes no register file, which is the missing-file case; an empty
            // string writes an empty <DSDB></DSDB>.
            if (registers != null)
                File.WriteAllText(Path.Combine(Dir, "Data", "Registers.modbus.xml"), "<DSDB>" + registers + "</DSDB>");
            WorkData.AppDir = Dir;
            bool loaded = WorkData.LoadSeting();
            // Both tables are emptied after the settings load, so rows left over from earlier
            // tests cannot reach the assertions.
            Sql("DELETE FROM readdata; DELETE FROM writedata");
            return loaded;
        }

        public static TestService Service()
        {
            TestService service = new TestService();
            // AppDir is assigned again after the service is constructed, so its jobs run against
            // this test's folder.
            WorkData.AppDir = Dir;
            return service;
        }

        public static void Sql(string sql)
        {
            using (MySqlConnection conn = new MySqlConnection(WorkData.ConnStrSQL))
            {
                conn.Open();
                new MySqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        /// <summary>readdata as "id=Value,Value2,Value3,Value4" rows, by id.</summary>
        public static string Readdata()
        {
            // Rows are joined with a trailing space that Trim removes, for example "1=11,0,0,0
            // 2=21,22,0,0"; an empty table gives "".
            StringBuilder rows = new StringBuilder();
            using (MySqlConnection conn = new MySqlConnection(WorkData.ConnStrSQL))
            {
                conn.Open();
                using (MySqlDataReader reader = new MySqlCommand("SELECT id,Value,Value2,Value3,Value4 FROM readdata ORDER BY id", conn).ExecuteReader())
                    while (reader.Read())
                        rows.AppendFormat("{0}={1},{2},{3},{4} ", reader[0], reader[1], reader[2], reader[3], reader[4]);
            }
            return rows.ToString().Trim();
        }

        public static string Log(string name)
        {
            string file = Path.Combine(Dir, "DataLog", name);
            // A log that was never written reads as "", so tests can assert that a log is empty.
            // Code page 1251 is Windows Cyrillic.
            return File.Exists(file) ? File.ReadAllText(file, Encoding.GetEncoding(1251)) : "";
        }

        public static ushort[] PlcRead(ushort register, ushort count)
        {
            return Plc(master => master.ReadHoldingRegisters(1, register, count));
        }

        public static void PlcWrite(ushort register, params ushort[] values)
        {
            // values is returned only to fit the Func signature; the reply has already been
            // checked by the master.
            Plc(master => { master.WriteMultipleRegisters(1, register, values); return values; });
        }

        /// <summary>One RTU request to slave 1 of the PLC stand-in, past the service.</summary>
        static ushort[] Plc(Func<IModbusSerialMaster, ushort[]> request)
        {
            using (SerialPort port = new SerialPort(WorkData.ComPort))
            {
                port.Open();
                IModbusSerialMaster master = ModbusSerialMaster.CreateRtu(new SerialPortAdapter(port));
                master.Transport.ReadTimeout = 1000;
                return request(master);
            }
        }
    }

    /// <summary>The service class, with its start and stop as the service manager calls them.</summary>
    class TestService : ServiceSQL
    {
        /// <summary>
        /// Calls the protected lifecycle methods directly, with no startup arguments.
        /// </summary>
        public void StartService() { OnStart(new string[0]); }
        public void StopService() { OnStop(); }
    }
}
