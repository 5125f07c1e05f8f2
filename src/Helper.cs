using System;


namespace RybFermaPLCServer
{
    /// <summary>Предоставляет режим работы насосов</summary>
    public enum TypeWorksNasos : byte
    {
        /// <summary>один хоз</summary>
        One = 0x01,
        /// <summary>два хоз</summary>
        Two = 0x02
    }

    /// <summary>Предоставляет режим протокола обмена modbus</summary>
    public enum TypeModbus : byte
    {
        /// <summary>Remote terminal unit (RTU)</summary>
        RTU,
        /// <summary>Американский стандартный код обмена информацией (ASCII )</summary>
        ASCII
    }
    /// <summary>Предоставляет тип регистра в контроллере</summary>
    public enum TypeDataPLC : byte
    {
        /// <summary>Регистр отсутствует</summary>
        None,
        /// <summary>Регистр UInt16</summary>
        dt_ushort,
        /// <summary>Регистр Single</summary>
        dt_float_long,
        /// <summary>Регистр boolean</summary>
        dt_word = 4,
    }
    /// <summary>Предоставляет режим доступа к регистру в контроллере</summary>
    public enum TypeWriteReadPLC : byte
    {
        /// <summary>Только читать</summary>
        Read,
        /// <summary>Только записать</summary>
        Write,
        /// <summary>Запись и чтение</summary>
        ReadWrite
    }
}
