/*
 * Holds the service's shared settings and does the actual work. It reads the configuration file
 * and the register list, polls PLC holding registers over a serial Modbus link into the MySQL
 * readdata table, and carries rows queued in writedata out to the PLC. Settings and the register
 * list live in static fields filled by LoadSeting, which must run before any other work. Each
 * Modbus call opens the serial port, builds an RTU or ASCII master, makes one request and releases
 * the port. In Debug mode the PLC is never touched: polling is skipped and each queued write is
 * copied straight into readdata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using Modbus.Device;
using Modbus.IO;
using Modbus.Serial;
using MySql.Data.MySqlClient;
using static RybFermaPLCServer.DSDB;

namespace RybFermaPLCServer
{
    class WorkData
    {
        /// <summary>
        /// When true, no serial traffic happens at all; the value comes from config and defaults to
        /// true.
        /// </summary>
        private static bool debug;
        public static bool Debug
        {
            get { return debug; }
            set { debug = value; }
        }

        private static string appDir;
        public static string AppDir
        {
            get { return appDir; }
            set { appDir = value; }
        }

        /// <summary>
        /// Milliseconds between timer ticks, measured from the end of the previous cycle; the
        /// default is 1000.
        /// </summary>
        private static int timerInterval;
        public static int TimerInterval
        {
            get { return timerInterval; }
            set { timerInterval = value; }
        }

        /// <summary>
        /// Modbus transport read timeout in milliseconds, applied to every master built in this
        /// class; the default is 100.
        /// </summary>
        private static int readTimeout;

        public static int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        private static TypeModbus modbusProtocol;

        //Тип Modbus протокола RTU/ASCII
        public static TypeModbus ModbusProtocol
        {
            get { return modbusProtocol; }
            set { modbusProtocol = value; }
        }

        // Строка соединения с SQL для подключения к MySQL database.
        private static string connStrSQL;
        public static string ConnStrSQL
        {
            get { return connStrSQL; }
            set { connStrSQL = value; }
        }

        private static string comPort;
        public static string ComPort
        {
            get { return comPort; }
            set { comPort = value; }
        }

        private static int portBaudRate;
        public static int PortBaudRate
        {
            get { return portBaudRate; }
            set { portBaudRate = value; }
        }

        private static int portDataBits;

        //Передаваемых бит
        public static int PortDataBits
        {
            get { return portDataBits; }
            set { portDataBits = value; }
        }

         private static Parity portParity;

        //Четность
        public static Parity PortParity
        {
            get { return portParity; }
            set { portParity = value; }
        }

        private static StopBits portStopBits;

        //Стоповый бит
        public static StopBits PortStopBits
        {
            get { return portStopBits; }
            set { portStopBits = value; }
        }

        /// <summary>
        /// Registers to poll, built by LoadSeting from enabled XML rows. Each entry also keeps the
        /// last four words read, and the polling loop compares against them to decide whether the
        /// database needs an update.
        /// </summary>
        private static List<ModbusDataRegister> listDataRegister;

        public static List<ModbusDataRegister> ListDataRegister
        {
            get { return listDataRegister; }
            set { listDataRegister = value; }
        }

        /// <summary>
        /// LoadSeting holds this lock while it rebuilds the list.
        /// </summary>
        private static object _Lock_ListDataRegister = new object();

        public static object Lock_ListDataRegister
        {
            get { return _Lock_ListDataRegister; }
            set { _Lock_ListDataRegister = value; }
        }
        ///////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////
        public static void AddLog(string log)
        {
            AddLogFile(AppDir + "\\DataLog\\RybFermaService.log", log);
        }

        public static void AddLogError(string log)
        {
            AddLogFile(AppDir + "\\DataLog\\Error_RybFermaPLCServer.log", log);
        }

        /// <summary>
        /// Appends one line to the given file in Windows-1251 encoding: the date, a space, the
        /// time, a tab and then the text. An empty string writes just a line break. Any file error
        /// is swallowed, so logging never throws.
        /// </summary>
        public static void AddLogFile(string FileLogs, string log)
        {
            try
            {
                using (StreamWriter wl = new StreamWriter(FileLogs, true, System.Text.Encoding.GetEncoding(1251)))
                {
                    if (log == "")
                    {
                        wl.Write("\r\n");
                    }
                    else
                    {
                        // Строка с значениями логов.
                        wl.Write(DateTime.Now.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss") + "\t" + log + "\r\n");
                    }
                    wl.Flush();
                }
            }
            catch
            {
            }
        } // End AddLogFile

        /// <summary>
        /// Writes the text with no timestamp. The flag is passed as StreamWriter's append argument,
        /// so true appends and false overwrites the file.
        /// </summary>
        public static void AddFile(string FileLogs, string log, bool newFile)
        {
            try
            {
                using (StreamWriter wl = new StreamWriter(FileLogs, newFile, System.Text.Encoding.GetEncoding(1251)))
                {
                    wl.Write(log);
                    wl.Flush();
                }
            }
            catch
            {
            }
        }
        //////////////////////////////////////////////////////////////////////
        public static bool LoadSeting()
        {
            // Returns true only when Registers.modbus.xml exists and was read, even if it holds no
            // enabled rows. A missing file or any exception leaves it false, and OnStart then does
            // not start the timer. Each serial and timing setting falls back to its default when
            // its key is absent, blank or unparsable.
            bool ret = false;
            try
            {
                // ComPort etc
                ComPort = ObjToStr(ConfigReadValue("ComPort"), "COM3");
                PortBaudRate = ObjToInt(ConfigReadValue("portBaudRate"), 115200);
                PortDataBits = ObjToInt(ConfigReadValue("portDataBits"), 8);
                PortParity = ObjToParity(ConfigReadValue("portParity"), Parity.None);
                PortStopBits = ObjToStopBits(ConfigReadValue("portStopBits"), StopBits.One);
                ModbusProtocol = ObjToTypeModbus(ConfigReadValue("ModbusProtocol"), TypeModbus.RTU);

                ConnStrSQL = ObjToStr(ConfigReadValue("connectionString"), "Server=localhost;port=3306;database=RybFerma;user id=root;password=<password>;persistsecurityinfo=True;SslMode=none");

                TimerInterval = ObjToInt(ConfigReadValue("TimerIntervalPLC"), 1000);
                ReadTimeout = ObjToInt(ConfigReadValue("ReadTimeoutPLC"), 100);

                // A missing Debug key gives true, so the PLC is not touched unless the config
                // turns Debug off.
                Debug = ObjToBoolean(ConfigReadValue("Debug"), true);

                // The list is replaced with a new instance, so any code still holding the old list
                // reference keeps the old registers.
                lock (Lock_ListDataRegister)
                {

                    ListDataRegister = new List<ModbusDataRegister>();
                    ListDataRegister.Clear();

                    DSDB ds = new DSDB();
                    ds.Registers.Clear();

                    if (System.IO.File.Exists(WorkData.AppDir + "\\Data\\Registers.modbus.xml"))
                    {
                        ds.Registers.ReadXml(WorkData.AppDir + "\\Data\\Registers.modbus.xml");
                        // Only rows whose Sost converts to true are polled. Convert.ToBoolean
                        // accepts text such as "True" or "false"; anything it rejects, including
                        // "1", counts as disabled. Each kept row becomes a register whose four
                        // values start at zero.
                        foreach (DataRow row in ds.Registers.Rows)
                        {
                            if (ObjToBoolean(row["Sost"]))
                            {
                                // Unreadable fields fall back to defaults: slaveId and Register to
                                // 0, TypeData to None, and direction to Read.
                                ModbusDataRegister reg = new ModbusDataRegister(ObjToInt(row["id"]), ObjToByte(row["slaveId"]), ObjToUInt16(row["Register"]), ObjToTypeData(row["TypeData"]), ObjToTypeWriteRead(row["TypeWriteRead"]));
                                ListDataRegister.Add(reg);
                            }
                        }
                        ret = true;
                    }
                    else
                    {
                        AddLogError("Отсутствует файл данных -> " + WorkData.AppDir + "\\Data\\Registers.modbus.xml");
                    }
                }

            }
            catch (Exception e)
            {
                AddLogError("LoadSeting:\r\n" + e.StackTrace + "\r\n" + e.Source + "\r\n" + e.Message);
            }
            return ret;
        }

        private static string ConfigReadValue(string NameParam)
        {

            try
            {
                // Any failure while reading the file gives an empty string, which every converter
                // treats as missing and replaces with its default.
                return ConfigSettings.ReadSetting(AppDir + "\\RybFerma.config", NameParam);
            }
            catch
            {
                return "";
            }
        }
        /// /////////////////////////////////////////////////////////////////
        public static string ObjToStr(object s)
        {
            return ObjToStr(s, "");
        }
        /// <summary>
        /// DBNull, null or a whitespace-only value gives the default; any other value is returned
        /// as its original, untrimmed text.
        /// </summary>
        public static string ObjToStr(object s, string idefault)
        {
            try
            {
                if (!DBNull.Value.Equals(s) && s != null && s.ToString().Trim() != "")
                {
                    return s.ToString();
                }
                else
                {
                    return idefault;
                }
            }
            catch
            {
                return idefault;
            }
        }
        public static int ObjToInt(object s)
        {
            return ObjToInt(s, 0);
        }
        /// <summary>
        /// Uses the same empty rule as ObjToStr. Text that Convert.ToInt32 cannot parse, or that
        /// exceeds the int range, also gives the default; for example "abc" returns defaultValue.
        /// </summary>
        public static int ObjToInt(object s, int defaultValue)
        {
            try
            {
                if (!DBNull.Value.Equals(s) && s != null && s.ToString().Trim() != "")
                {
                    return Convert.ToInt32(s);
                }
            }
            catch
            {
                return defaultValue;
            }
            return defaultValue;
        }
        public static bool ObjToBoolean(object s)
        {
            return ObjToBoolean(s, false);
        }
        public static bool ObjToBoolean(object s, bool valuedefault)
        {
            try
            {
                if (!DBNull.Value.Equals(s) && s != null && s.ToString().Trim() != "")
                {
                    return Convert.ToBoolean(s);
                }
            }
            catch
            {
                return valuedefault;
            }
            return valuedefault;
        }
        public static UInt16 ObjToUInt16(object s)
        {
            return ObjToUInt16(s, 0);
        }
        /// <summary>
        /// Values outside 0..65535 make Convert throw and come back as the default, so "70000"
        /// returns defaultVal.
        /// </summary>
        public static UInt16 ObjToUInt16(object s, UInt16 defaultVal)
        {
            try
            {
                if (!DBNull.Value.Equals(s) && s != null && s.ToString().Trim() != "")
                {
                    return Convert.ToUInt16(s);
                }
            }
            catch
            {
                return defaultVal;
            }
            return defaultVal;
        }
        /// <summary>
        /// Empty, unparsable or out-of-range input, for example "300", gives 0. When used as a
        /// slave id, 0 is the broadcast address.
        /// </summary>
        public static byte ObjToByte(object s)
        {
            try
            {
                if (!DBNull.Value.Equals(s) && s != null && s.ToString().Trim() != "")
                {
                    return Convert.ToByte(s);
                }
            }
            catch
            {
                return 0;
            }
            return 0;
        }
        // val 1 = ushort, 2 = float/long, 4 = word
        public static TypeDataPLC ObjToTypeData(object val)
        {
            // Codes are read as bytes, so "2" maps to dt_float_long. The code 3, the code 0 and
            // anything unreadable map to None. WriteModbus treats None as a plain or bit write,
            // and ReadModbusRegister issues no read for it.
            switch (ObjToByte(val))
            {
                case 1:
                    return TypeDataPLC.dt_ushort;
                case 2:
                    return TypeDataPLC.dt_float_long;
                case 4:
                    return TypeDataPLC.dt_word;
                default:
                    return TypeDataPLC.None;
            }
        }

        // val 1 = чтение записи, 2 = только запись, любое другое(0) только чтение
        public static TypeWriteReadPLC ObjToTypeWriteRead(object val)
        {
            // Unreadable input converts to 0 and so falls into the default Read case.
            switch (ObjToByte(val))
            {
                case 1:
                    return TypeWriteReadPLC.ReadWrite;
                case 2:
                    return TypeWriteReadPLC.Write;
                default:
                    return TypeWriteReadPLC.Read;
            }
        }

        /// <summary>
        /// Accepts numeric codes or names in any case; for example " ascii " gives ASCII. A null
        /// argument throws on ToString, and the catch returns the default.
        /// </summary>
        public static TypeModbus ObjToTypeModbus(object s, TypeModbus idefault)
        {
            try
            {
                if (s.ToString().Trim() != "")
                {
                    switch (s.ToString().Trim().ToUpper())
                    {
                        case "0": return TypeModbus.RTU;
                        case "1": return TypeModbus.ASCII;
                        case "RTU": return TypeModbus.RTU;
                        case "ASCII": return TypeModbus.ASCII;
                    }
                }
                return idefault;
            }
            catch
            {
                return idefault;
            }
        }
        /// <summary>
        /// Only names are accepted here, not numbers; unknown text or null gives the default.
        /// </summary>
        public static Parity ObjToParity(object s, Parity idefault)
        {
            try
            {
                if (s.ToString().Trim() != "")
                {
                    switch (s.ToString().Trim().ToUpper())
                    {
                        case "NONE": return Parity.None;
                        case "ODD": return Parity.Odd;
                        case "EVEN": return Parity.Even;
                        case "MARK": return Parity.Mark;
                        case "SPACE": return Parity.Space;
                    }
                }
                return idefault;
            }
            catch
            {
                return idefault;
            }
        }


        public static string ParityToStr(Parity s)
        {
            try
            {
                switch (s)
                {
                    case Parity.None: return "NONE";
                    case Parity.Odd: return "ODD";
                    case Parity.Even: return "EVEN";
                    case Parity.Mark: return "MARK";
                    case Parity.Space: return "SPACE";
                    default: return "NONE";
                }
            }
            catch
            {
                return "NONE";
            }
        }

        /// <summary>
        /// The numbering follows the order None, Odd, Even, Mark, Space and matches
        /// ParityToIntParity, so values round-trip; unknown numbers give None.
        /// </summary>
        public static Parity IntParityToParity(int s)
        {
            try
            {
                switch (s)
                {
                    case 0: return Parity.None;
                    case 1: return Parity.Odd;
                    case 2: return Parity.Even;
                    case 3: return Parity.Mark;
                    case 4: return Parity.Space;
                    default: return Parity.None;
                }
            }
            catch
            {
                return Parity.None;
            }
        }

        public static int ParityToIntParity(Parity s)
        {
            try
            {
                switch (s)
                {
                    case Parity.None: return 0;
                    case Parity.Odd: return 1;
                    case Parity.Even: return 2;
                    case Parity.Mark: return 3;
                    case Parity.Space: return 4;
                    default: return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Only the spelled-out names are recognised, so "1.5" gives the default while
        /// "onepointfive" gives OnePointFive.
        /// </summary>
        public static StopBits ObjToStopBits(object s, StopBits idefault)
        {
            try
            {
                if (s.ToString().Trim() != "")
                {
                    switch (s.ToString().Trim().ToUpper())
                    {
                        case "NONE": return StopBits.None;
                        case "ONE": return StopBits.One;
                        case "ONEPOINTFIVE": return StopBits.OnePointFive;
                        case "TWO": return StopBits.Two;
                    }
                }
                return idefault;
            }
            catch
            {
                return idefault;
            }
        }


        public static string StopBitsToStr(StopBits s)
        {
            try
            {
                switch (s)
                {
                    case StopBits.None: return "NONE";
                    case StopBits.One: return "ONE";
                    case StopBits.OnePointFive: return "ONEPOINTFIVE";
                    case StopBits.Two: return "TWO";
                    default: return "NONE";
                }
            }
            catch
            {
                return "NONE";
            }
        }

        /// <summary>
        /// Here 2 stands for OnePointFive and 3 for Two, the same numbering StopBitsToIntStopBits
        /// uses, so the pair round-trips; other numbers give None.
        /// </summary>
        public static StopBits IntStopBitsToStopBits(int s)
        {
            try
            {
                switch (s)
                {
                    case 0: return StopBits.None;
                    case 1: return StopBits.One;
                    case 2: return StopBits.OnePointFive;
                    case 3: return StopBits.Two;
                    default: return StopBits.None;
                }
            }
            catch
            {
                return StopBits.None;
            }
        }

        public static int StopBitsToIntStopBits(StopBits s)
        {
            try
            {
                switch (s)
                {
                    case StopBits.None: return 0;
                    case StopBits.One: return 1;
                    case StopBits.OnePointFive: return 2;
                    case StopBits.Two: return 3;
                    default: return 0;
                }
            }
            catch
            {
                return 0;
            }
        }
        /////////////////////////////////////////////////////////////////////////////////////////
        public static void ReadModbus_To_WriteSql()
        {
            // In Debug mode nothing is polled, so readdata changes only through the debug path in
            // WriteModbus.
            if (!Debug)
            {
                for (int i = 0; i < ListDataRegister.Count; i++)
                {
                    // Write-only registers are skipped; Read and ReadWrite registers are polled
                    // with one serial request per register per tick.
                    if (ListDataRegister[i].TypeWriteRead != TypeWriteReadPLC.Write)
                    {
                        ushort[] res = ReadModbusRegister(ListDataRegister[i]);
                        // A null result means the read failed; the stored values stay as they were
                        // and the database is not touched.
                        if (res != null)
                        {
                            // The database is updated only when at least one of the four words
                            // differs from the last stored read, so an unchanged register costs no
                            // SQL. Slots beyond a type's width are always zero, so they never
                            // trigger a change.
                            if (res[0] != ListDataRegister[i].Value || res[1] != ListDataRegister[i].Value2 || res[2] != ListDataRegister[i].Value3 || res[3] != ListDataRegister[i].Value4)
                            {
                                ListDataRegister[i].Value = res[0];
                                ListDataRegister[i].Value2 = res[1];
                                ListDataRegister[i].Value3 = res[2];
                                ListDataRegister[i].Value4 = res[3];
                                SqlWriteDataRegisters(ListDataRegister[i]);
                            }
                        }
                    }
                }
            }
        }

        public static void ReadSql_To_WriteModbus()
        {
            try
            {
                // All queued rows are loaded into memory and the reader is closed before any
                // write, because each write deletes its own row over a separate connection. Rows
                // go out in whatever order the server returns them; the query sets no order.
                using (MySqlConnection conn = new MySqlConnection(ConnStrSQL))
                {
                    List<ModbusDataWrite> listMDW = new List<ModbusDataWrite>();
                    conn.Open();
                    string sqlCom = "SELECT idwritedata,id,slaveId,Register,TypeData,Value,Value2,Value3,Value4,BitSeting,NumBit,ValueBit FROM writedata";
                    MySqlCommand myCommand = new MySqlCommand(sqlCom, conn);
                    using (MySqlDataReader Reader = myCommand.ExecuteReader())
                    {
                        listMDW.Clear();
                        while (Reader.Read())
                        {

                            listMDW.Add(new ModbusDataWrite(ObjToInt(Reader.GetString(0)), ObjToInt(Reader.GetString(1)), ObjToByte(Reader.GetString(2)), ObjToUInt16(Reader.GetString(3)), ObjToTypeData(Reader.GetString(4)), ObjToUInt16(Reader.GetString(5)), ObjToUInt16(Reader.GetString(6)), ObjToUInt16(Reader.GetString(7)), ObjToUInt16(Reader.GetString(8)), ObjToBoolean(Reader.GetString(9)), ObjToUInt16(Reader.GetString(10)), ObjToBoolean(Reader.GetString(11))));
                        }
                    }
                    // Each row is written once per pass, and WriteModbus deletes it afterwards
                    // whether the write succeeded or threw, so no row is retried.
                    for (int i = 0; i < listMDW.Count; i++)
                    {
                        WriteModbus(listMDW[i]);
                    }

                }
            }
            catch (Exception e)
            {
                AddLogError("Ошибка ReadSql_To_WriteModbus: " + e.Message);
            }
        }
        /// <summary>
        /// Посчитать меликество записей в writedata
        /// </summary>
        /// <returns></returns>
        public static int CountWRITEDATA()
        {
            // -1 marks a failed query; otherwise the single row returned by count(*) sets the
            // result.
            int ret = -1;
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConnStrSQL))
                {
                    conn.Open();
                    string sqlCom = "SELECT count(*) FROM writedata";
                    MySqlCommand myCommand = new MySqlCommand(sqlCom, conn);
                    using (MySqlDataReader Reader = myCommand.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            ret = ObjToInt(Reader.GetString(0));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AddLogError("Ошибка ReadSql_To_WriteModbus: " + e.Message);
                return -1;
            }
            return ret;
        }

        private static bool WriteModbus(ModbusDataWrite reg)
        {
            bool ret = false;
            try
            {
                // Returns true when a command was issued or the debug copy ran. The writedata row
                // is deleted both on true and on any exception, so each queued row is handled
                // once.
                if (!Debug)
                {
                    // The port is opened for this one request and released by the using block,
                    // or before a bit write, which opens the port itself.
                    using (SerialPort port = new SerialPort(ComPort))
                    {
                        // configure serial port
                        port.BaudRate = PortBaudRate;
                        port.DataBits = PortDataBits;
                        port.Parity = PortParity;
                        port.StopBits = PortStopBits;

                        port.Open();

                        IModbusSerialMaster master = null;
                        if (ModbusProtocol == TypeModbus.ASCII)
                        {
                            master = ModbusSerialMaster.CreateAscii(new SerialPortAdapter(port));
                        }
                        else
                        {
                            master = ModbusSerialMaster.CreateRtu(new SerialPortAdapter(port));
                        }

                        // The timeout bounds how long a request waits for the slave's reply before
                        // the library throws; that exception lands in the catch below.
                        master.Transport.ReadTimeout = ReadTimeout;

                        // TypeData sets the width. dt_word sends Value through Value4 to four
                        // consecutive registers starting at Register, dt_float_long sends Value
                        // and Value2 to two registers, and dt_ushort sends Value alone.
                        switch (reg.TypeData)
                        {
                            case TypeDataPLC.dt_word:
                                master.WriteMultipleRegisters(reg.SlaveId, reg.Register, new ushort[] { reg.Value, reg.Value2, reg.Value3, reg.Value4 });
                                ret = true;
                                break;
                            case TypeDataPLC.dt_float_long:
                                master.WriteMultipleRegisters(reg.SlaveId, reg.Register, new ushort[] { reg.Value, reg.Value2 });
                                ret = true;
                                break;
                            case TypeDataPLC.dt_ushort:
                                master.WriteSingleRegister(reg.SlaveId, reg.Register, reg.Value);
                                ret = true;
                                break;
                            // None means either a single-register write of Value or, when
                            // BitSeting is set, a change to one bit within a block of up to four
                            // registers.
                            case TypeDataPLC.None:
                                bool _bitSetin = false;
                                ushort _newRegister = reg.Register;
                                ushort _newNumBit = 0;
                                // Bits 0..63 are split into a register offset and a bit within
                                // that register. For example, NumBit 37 falls in 32..47, so the
                                // target is Register + 2, bit 37 - 32 = 5.
                                if (reg.BitSeting)
                                {
                                    if (reg.NumBit >= 0 && reg.NumBit <= 15)
                                    {
                                        _bitSetin = true;
                                        _newRegister = reg.Register;
                                        _newNumBit = reg.NumBit;
                                    }
                                    else if (reg.NumBit >= 16 && reg.NumBit <= 31)
                                    {
                                        _bitSetin = true;
                                        _newRegister = (ushort)(reg.Register + 1);
                                        _newNumBit = (ushort)(reg.NumBit - 16);
                                    }
                                    else if (reg.NumBit >= 32 && reg.NumBit <= 47)
                                    {
                                        _bitSetin = true;
                                        _newRegister = (ushort)(reg.Register + 2);
                                        _newNumBit = (ushort)(reg.NumBit - 32);
                                    }
                                    else if (reg.NumBit >= 48 && reg.NumBit <= 63)
                                    {
                                        _bitSetin = true;
                                        _newRegister = (ushort)(reg.Register + 3);
                                        _newNumBit = (ushort)(reg.NumBit - 48);
                                    }
                                    // A NumBit above 63 matches no range, so no command is sent,
                                    // yet ret still becomes true below and the row is deleted.
                                    if (_bitSetin)
                                    {
                                        // The port is closed first because WriteBitModbus opens
                                        // the same COM port itself. Its return value is not
                                        // checked, so a failed bit write still counts as done
                                        // here.
                                        port.Close();
                                        WriteBitModbus(reg.SlaveId, _newRegister, _newNumBit, reg.ValueBit);
                                    }
                                }
                                else
                                {
                                    master.WriteSingleRegister(reg.SlaveId, reg.Register, reg.Value);
                                }
                                ret = true;
                                break;
                        }
                    }//using SerialPort port
                }
                else
                {
                    // Debug path: the values are copied straight into the readdata row whose id
                    // equals the write's id, as if the PLC had echoed them back. Unlike
                    // SqlWriteDataRegisters, no row is inserted when none matches.
                    using (MySqlConnection conn = new MySqlConnection(ConnStrSQL))
                    {
                        conn.Open();
                        string sqlCommand = "UPDATE readdata SET Value=@Value, Value2=@Value2, Value3=@Value3, Value4=@Value4 WHERE id = @Id";
                        MySqlCommand myCommand = new MySqlCommand(sqlCommand, conn);
                        myCommand.Parameters.AddWithValue("@Value", reg.Value);
                        myCommand.Parameters.AddWithValue("@Value2", reg.Value2);
                        myCommand.Parameters.AddWithValue("@Value3", reg.Value3);
                        myCommand.Parameters.AddWithValue("@Value4", reg.Value4);
                        myCommand.Parameters.AddWithValue("@Id", reg.Id);
                        myCommand.ExecuteNonQuery();
                        ret = true;
                    }
                }
                if (ret)
                    DeleteMySQLWriteData(reg.IdWritedata);
                return ret;

            }
            catch (Exception e)
            {
                AddLogError("Ошибка WriteModbus: " + e.Message + "\r\nRegister:" + reg.Register.ToString() + "\r\nSlaveId:" + reg.SlaveId.ToString());
                // Because the row is deleted here as well, a write that throws is dropped rather
                // than retried by the next pass or by the OnStop drain.
                DeleteMySQLWriteData(reg.IdWritedata);
                return false;
            }
        }
        /// <summary>
        /// Removes one queued row by its writedata key. A failure is only logged, and the row is
        /// then sent again on the next pass.
        /// </summary>
        private static void DeleteMySQLWriteData(int regIdWritedata)
        {//Удаляет данные в writedata
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConnStrSQL))
                {
                    conn.Open();
                    string sqlCommand = "DELETE FROM writedata WHERE idwritedata=@IdWritedata";
                    MySqlCommand myCommand = new MySqlCommand(sqlCommand, conn);
                    myCommand.Parameters.AddWithValue("@IdWritedata", regIdWritedata);
                    myCommand.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                AddLogError("Ошибка DeleteMySQLWriteData: " + e.Message);
            }

        }

        /// <summary>
        /// Returns false only when an exception was caught and logged.
        /// </summary>
        private static bool WriteBitModbus(byte slaveId, ushort Register, ushort NumBit, bool ValueBit)
        {
            try
            {
                using (SerialPort port = new SerialPort(ComPort))
                {
                    // configure serial port
                    port.BaudRate = PortBaudRate;
                    port.DataBits = PortDataBits;
                    port.Parity = PortParity;
                    port.StopBits = PortStopBits;
                    port.Open();

                    IModbusSerialMaster master = null;
                    if (ModbusProtocol == TypeModbus.ASCII)
                    {
                        master = ModbusSerialMaster.CreateAscii(new SerialPortAdapter(port));
                    }
                    else
                    {
                        master = ModbusSerialMaster.CreateRtu(new SerialPortAdapter(port));
                    }

                    master.Transport.ReadTimeout = ReadTimeout;

                    // Reads the target register, sets or clears bit NumBit, keeps the other bits
                    // and writes the word back.
                    ushort[] regValues = master.ReadHoldingRegisters(slaveId, Register, 1);
                    // Example: NumBit 5 gives mask 0x0020. With 0x0003 in the register, setting
                    // the bit writes 0x0023, and clearing it writes 0x0003 unchanged.
                    ushort mask = (ushort)(1 << NumBit);
                    master.WriteSingleRegister(slaveId, Register, ValueBit ? (ushort)(regValues[0] | mask) : (ushort)(regValues[0] & ~mask));
                }
            }
            catch (Exception e)
            {
                AddLogError("Ошибка WriteBitModbus: " + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Удаление данных из MySQL
        /// </summary>
        public static void SqlClearData()
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConnStrSQL))
                {
                    conn.Open();
                    string sqlCommand = "";
                    // Debug keeps readdata, since in Debug that table is filled only from writes;
                    // outside Debug both tables are emptied. The TRUNCATE after the DELETE also
                    // resets any auto-increment counter on writedata.
                    if (Debug)
                        sqlCommand = "DELETE FROM writedata; TRUNCATE writedata;";
                    else
                        sqlCommand = "DELETE FROM readdata; DELETE FROM writedata; TRUNCATE writedata;";
                    MySqlCommand myCommand = new MySqlCommand(sqlCommand, conn);
                    myCommand.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                AddLogError("Ошибка SqlClearData: " + e.Message);
            }
        }
        /// <summary>
        ///  Запускает все команды для записи в MySQL
        /// </summary>
        public static void SetRegistersData()
        {
            // Outside Debug, this writes one row per register with its current values, which are
            // zero right after LoadSeting, so readdata holds every polled register before the
            // first tick.
            if (!Debug)
            {
                for (int i = 0; i < ListDataRegister.Count; i++)
                {
                    try
                    {
                        SqlWriteDataRegisters(ListDataRegister[i]);
                    }
                    catch (Exception e)
                    {
                        AddLogError("Ошибка SetRegistersData: " + e.Message + "\r\nRegister:" + ListDataRegister[i].Register.ToString() + "\r\nSlaveId:" + ListDataRegister[i].SlaveId.ToString());
                    }
                }
            }
        }

        private static void SqlWriteDataRegisters(ModbusDataRegister reg)
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConnStrSQL))
                {
                    conn.Open();
                    string sqlCommand = "UPDATE readdata SET Value=@Value, Value2=@Value2, Value3=@Value3, Value4=@Value4 WHERE id = @Id";
                    MySqlCommand myCommand = new MySqlCommand(sqlCommand, conn);
                    myCommand.Parameters.AddWithValue("@Value", reg.Value);
                    myCommand.Parameters.AddWithValue("@Value2", reg.Value2);
                    myCommand.Parameters.AddWithValue("@Value3", reg.Value3);
                    myCommand.Parameters.AddWithValue("@Value4", reg.Value4);
                    myCommand.Parameters.AddWithValue("@Id", reg.Id);
                    // Acts as an upsert: when the UPDATE reports no rows, the row is inserted with
                    // the register's id. Right after SqlClearData empties readdata, every first
                    // write takes the INSERT branch.
                    if (myCommand.ExecuteNonQuery() == 0)
                    {
                        sqlCommand = "INSERT INTO readdata (Id,Value,Value2,Value3,Value4) VALUES(@Id,@Value,@Value2,@Value3,@Value4)";
                        myCommand = new MySqlCommand(sqlCommand, conn);
                        myCommand.Parameters.AddWithValue("@Id", reg.Id);
                        myCommand.Parameters.AddWithValue("@Value", reg.Value);
                        myCommand.Parameters.AddWithValue("@Value2", reg.Value2);
                        myCommand.Parameters.AddWithValue("@Value3", reg.Value3);
                        myCommand.Parameters.AddWithValue("@Value4", reg.Value4);
                        myCommand.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                AddLogError("Ошибка SqlWriteDataRegisters: " + e.Message + "\r\nRegister:" + reg.Register.ToString() + "\r\nSlaveId:" + reg.SlaveId.ToString());
            }
        }
        /// <summary>
        /// Получает данные из контроллера
        /// </summary>
        /// <param name="reg"></param>
        private static ushort[] ReadModbusRegister(ModbusDataRegister reg)
        {
            // The result always has four slots so callers can compare all four. Slots beyond the
            // type's width stay 0, and a None type issues no request and returns all zeros.
            ushort[] result = new ushort[4];
            result[0] = 0;
            result[1] = 0;
            result[2] = 0;
            result[3] = 0;
            try
            {
                // The port is opened once per register, so a tick polling N registers opens and
                // closes it N times.
                using (SerialPort port = new SerialPort(ComPort))
                {
                    // configure serial port
                    port.BaudRate = PortBaudRate;
                    port.DataBits = PortDataBits;
                    port.Parity = PortParity;
                    port.StopBits = PortStopBits;

                    port.Open();

                    IModbusSerialMaster master = null;
                    if (ModbusProtocol == TypeModbus.ASCII)
                        master = ModbusSerialMaster.CreateAscii(new SerialPortAdapter(port));
                    else
                        master = ModbusSerialMaster.CreateRtu(new SerialPortAdapter(port));

                    master.Transport.ReadTimeout = ReadTimeout;

                    ushort[] regValuesWord = new ushort[4];
                    ushort[] regValuesFloatLong = new ushort[2];
                    ushort[] regValuesUshort = new ushort[1];

                    switch (reg.TypeData)
                    {
                        case TypeDataPLC.dt_word:
                            // A reply shorter than requested leaves the zero defaults in place.
                            regValuesWord = master.ReadHoldingRegisters(reg.SlaveId, reg.Register, 4);
                            if (regValuesWord != null && regValuesWord.Length > 3)
                            {
                                result[0] = regValuesWord[0];
                                result[1] = regValuesWord[1];
                                result[2] = regValuesWord[2];
                                result[3] = regValuesWord[3];
                            }
                            break;
                        case TypeDataPLC.dt_float_long:
                            regValuesFloatLong = master.ReadHoldingRegisters(reg.SlaveId, reg.Register, 2);
                            if (regValuesFloatLong != null && regValuesFloatLong.Length > 1)
                            {
                                result[0] = regValuesFloatLong[0];
                                result[1] = regValuesFloatLong[1];
                            }
                            break;
                        case TypeDataPLC.dt_ushort:
                            regValuesUshort = master.ReadHoldingRegisters(reg.SlaveId, reg.Register, 1);
                            if (regValuesUshort != null && regValuesUshort.Length > 0)
                            {
                                result[0] = regValuesUshort[0];
                            }
                            break;

                    }

                    if (port.IsOpen)
                        port.Close();
                }
            }
            catch (Exception e)
            {
                // Any error, including a timeout, returns null so the caller keeps the previous
                // values.
                AddLogError("Ошибка ReadModbusRegister: " + e.Message + "\r\nRegister:" + reg.Register.ToString() + "\r\nSlaveId:" + reg.SlaveId.ToString());
                return null;
            }
            return result;
        }
    }
}
