using MySql.Data.MySqlClient;
using System.Net.Sockets;

using Modbus.Device;
using Modbus.Data;

namespace RybFermaPLCServer
{
    /// <summary>
    /// One Modbus read entry loaded from the register table. Value holds the raw register read;
    /// Value2 to Value4 carry extra register numbers or data whose meaning depends on TypeData.
    /// </summary>
    public class ModbusDataRegister
    {
        int _Id;                           // ID таблицы регистров для чтения(data_plc_loader)
        byte _slaveId;                     // модбас адрес ведомого
        ushort _Register;                  // Modbus holding register
        TypeDataPLC _TypeData;             // тип данных
        TypeWriteReadPLC _TypeWriteRead;   // Direction - тип операции(None - не определен, Write - запись, Read - чтение)  
        ushort _Value;                     // ushort value для записи или значение прочитанного регистра
        ushort _Value2;                    // доп данные - регистр значения
        ushort _Value3;                    // доп данные - регистр статуса
        ushort _Value4;                    // доп данные - регистр команды

        public int Id { get { return _Id; } set { _Id = value; } }
        public byte SlaveId { get { return _slaveId; } set { _slaveId = value; } }
        public ushort Register { get { return _Register; } set { _Register = value; } }
        public TypeDataPLC TypeData { get { return _TypeData; } set { _TypeData = value; } }
        public TypeWriteReadPLC TypeWriteRead { get { return _TypeWriteRead; } set { _TypeWriteRead = value; } }
        public ushort Value { get { return _Value; } set { _Value = value; } }
        public ushort Value2 { get { return _Value2; } set { _Value2 = value; } }
        public ushort Value3 { get { return _Value3; } set { _Value3 = value; } }
        public ushort Value4 { get { return _Value4; } set { _Value4 = value; } }

        /// <summary>
        /// Id -1 marks an entry not yet tied to a table row. Read is the default direction, so a
        /// bare instance is treated as a read.
        /// </summary>
        public ModbusDataRegister()
        {
            Id = -1;
            // A slave id of 0 is the Modbus broadcast address, and slaves do not answer a
            // broadcast. Set a real address from 1 to 247 before any read.
            SlaveId = 0;    // 0 - broadcast address, 1-247 slave address
            Register = 0;
            TypeData = TypeDataPLC.None;
            TypeWriteRead = TypeWriteReadPLC.Read;
            Value = 0;
            Value2 = 0;
            Value3 = 0;
            Value4 = 0;
        }
        /// <summary>
        /// All four values start at 0 until the register is first read.
        /// </summary>
        public ModbusDataRegister(int _Id, byte _slaveId, ushort _Register, TypeDataPLC _TypeData, TypeWriteReadPLC _TypeWriteRead)
        {
            Id = _Id;
            SlaveId = _slaveId;    // 0 - broadcast address, 1-247 slave address
            Register = _Register;
            TypeData = _TypeData;
            TypeWriteRead = _TypeWriteRead;
            Value = 0;
            Value2 = 0;
            Value3 = 0;
            Value4 = 0;
        }
        public ModbusDataRegister(int _Id, byte _slaveId, ushort _Register, TypeDataPLC _TypeData, TypeWriteReadPLC _TypeWriteRead, ushort _Value, ushort _Value2, ushort _Value3, ushort _Value4)
        {
            Id = _Id;
            SlaveId = _slaveId;    // 0 - broadcast address, 1-247 slave address
            Register = _Register;
            TypeData = _TypeData;
            TypeWriteRead = _TypeWriteRead;
            Value = _Value;
            Value2 = _Value2;
            Value3 = _Value3;
            Value4 = _Value4;
        }
    }
    /// <summary>
    /// One queued write to a controller. It holds the database row ids, the target register, up to
    /// four 16-bit words, and optional single-bit write data.
    /// </summary>
    public class ModbusDataWrite
    {
        int _IdWritedata;           // ID из writedata
        int _Id;                    // ID writedata
        byte _slaveId;              // модбас адрес ведомого
        ushort _Register;           // modbus holding register для записи
        TypeDataPLC _TypeData;      // тип данных
        ushort _Value;              // ushort value для записи(если type DF,F записываем на 1-й и 2-й регистр)
        ushort _Value2;             // ushort value для записи(если type F записываем на 3-й и 4-й регистр)
        ushort _Value3;             // ushort value для записи(если type F записываем на 5-й и 6-й регистр)
        ushort _Value4;             // ushort value для записи(если type F записываем на 7-й и 8-й регистр)
        bool _BitSeting;            // для записи бита - флаг установки бита
        ushort _NumBit;             // для записи бита - номер бита
        bool _ValueBit;             // для записи бита - значение бита

        public int IdWritedata { get { return _IdWritedata; } set { _IdWritedata = value; } }
        public int Id { get { return _Id; } set { _Id = value; } }
        public byte SlaveId { get { return _slaveId; } set { _slaveId = value; } }
        public ushort Register { get { return _Register; } set { _Register = value; } }
        public TypeDataPLC TypeData { get { return _TypeData; } set { _TypeData = value; } }
        public ushort Value { get { return _Value; } set { _Value = value; } }
        public ushort Value2 { get { return _Value2; } set { _Value2 = value; } }
        public ushort Value3 { get { return _Value3; } set { _Value3 = value; } }
        public ushort Value4 { get { return _Value4; } set { _Value4 = value; } }
        /// <summary>
        /// When BitSeting is true, NumBit and ValueBit describe a single-bit change instead of
        /// writing whole words.
        /// </summary>
        public bool BitSeting { get { return _BitSeting; } set { _BitSeting = value; } }
        public ushort NumBit { get { return _NumBit; } set { _NumBit = value; } }
        public bool ValueBit { get { return _ValueBit; } set { _ValueBit = value; } }

        /// <summary>
        /// Both ids -1 mark a write that is not bound to any database row.
        /// </summary>
        public ModbusDataWrite()
        {
            IdWritedata = -1;
            Id = -1;
            SlaveId = 0;    // 0 - broadcast address, 1-247 slave address
            Register = 0;
            TypeData = TypeDataPLC.None;
            Value = 0;
            Value2 = 0;
            Value3 = 0;
            Value4 = 0;
            BitSeting = false;
            NumBit = 0;
            ValueBit = false;
        }
        /// <summary>
        /// Arguments are assigned in declaration order. The first int goes to IdWritedata and the
        /// second to Id.
        /// </summary>
        public ModbusDataWrite(int _idwritedata, int _id, byte _slaveId, ushort _Register, TypeDataPLC _TypeData, ushort _Value, ushort _Value2, ushort _Value3, ushort _Value4, bool _BitSeting, ushort _NumBit, bool _ValueBit)
        {
            IdWritedata = _idwritedata;
            Id = _id;
            SlaveId = _slaveId;    // 0 - broadcast address, 1-247 slave address
            Register = _Register;
            TypeData = _TypeData;
            Value = _Value;
            Value2 = _Value2;
            Value3 = _Value3;
            Value4 = _Value4;
            BitSeting = _BitSeting;
            NumBit = _NumBit;
            ValueBit = _ValueBit;
        }
    }
}
