using System.Data;

namespace RybFermaPLCServer
{
    /// <summary>
    /// The register list of Data\Registers.modbus.xml: one Registers row per PLC register, every
    /// column as text.
    /// </summary>
    public class DSDB : DataSet
    {
        public DataTable Registers { get; }

        public DSDB() : base("DSDB")
        {
            Registers = Tables.Add("Registers");
            foreach (string column in new[] { "id", "Sost", "slaveId", "Register", "TypeData", "TypeWriteRead" })
                Registers.Columns.Add(column, typeof(string));
        }
    }
}
