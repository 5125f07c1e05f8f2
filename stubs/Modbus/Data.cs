// Stands in for NModbus4's Modbus.Data: the register table that a slave (the PLC stand-in) serves.
namespace Modbus.Data
{
    public class DataStore
    {
        public ushort[] HoldingRegisters { get; } = new ushort[65536];
    }
}
