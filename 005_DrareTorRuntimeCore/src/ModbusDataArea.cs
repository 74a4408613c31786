/*
 * Names the four standard Modbus data areas: coils, inputs and registers.
 */
namespace DrareTor.Runtime.Core;

public enum ModbusDataArea
{
    Coil,
    DiscreteInput,
    HoldingRegister,
    InputRegister,
}
