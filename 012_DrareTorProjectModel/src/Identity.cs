namespace DrareTor.ProjectModel;

/// <summary>Protocol implemented by a project-owned tag data source configuration.</summary>
public enum TagProtocol
{
    /// <summary>In-process deterministic signal simulator.</summary>
    Simulator,

    /// <summary>Modbus TCP data source.</summary>
    ModbusTcp,

    /// <summary>OPC UA data source.</summary>
    OpcUa,
}

/// <summary>Semantic value type of a project-owned tag.</summary>
public enum TagDataType
{
    /// <summary>A two-state value represented as <c>true</c> or <c>false</c>.</summary>
    Boolean,
    /// <summary>A whole number represented without a fractional component.</summary>
    Integer,
    /// <summary>A floating-point number.</summary>
    Double,
    /// <summary>A UTF-16 text value.</summary>
    String,
}

/// <summary>Byte order within each 16-bit register used by Modbus TCP.</summary>
public enum ModbusByteOrder
{
    /// <summary>Most significant byte first.</summary>
    BigEndian,

    /// <summary>Least significant byte first.</summary>
    LittleEndian,
}

/// <summary>Ordering of a multi-register Modbus TCP value.</summary>
public enum ModbusWordOrder
{
    /// <summary>The first register contains the high 16-bit word.</summary>
    HighWordFirst,

    /// <summary>The first register contains the low 16-bit word.</summary>
    LowWordFirst,
}
