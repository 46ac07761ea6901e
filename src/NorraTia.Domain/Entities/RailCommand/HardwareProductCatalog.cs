namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Reference catalog of hardware products: manufacturer, product code and name,
/// category, addressing scheme and board/unit limits.
/// </summary>
public class HardwareProductCatalog
{
    public int Id { get; private set; }

    /// <summary>
    /// Manufacturer name.
    /// </summary>
    public string Manufacturer { get; private set; } = string.Empty;

    /// <summary>
    /// Product code.
    /// </summary>
    public string ProductCode { get; private set; } = string.Empty;

    /// <summary>
    /// Product name.
    /// </summary>
    public string ProductName { get; private set; } = string.Empty;

    /// <summary>
    /// Device category for grouping.
    /// </summary>
    public string Category { get; private set; } = string.Empty;

    /// <summary>
    /// How the unit is addressed.
    /// </summary>
    public string AddressType { get; private set; } = string.Empty;

    /// <summary>
    /// Protocol family used to communicate with the device.
    /// </summary>
    public string Protocol { get; private set; } = string.Empty;

    /// <summary>
    /// Units per board; defaults to 1.
    /// </summary>
    public int UnitsPerBoard { get; private set; } = 1;

    /// <summary>
    /// Minimum board number; defaults to 1.
    /// </summary>
    public int BoardMin { get; private set; } = 1;

    /// <summary>
    /// Maximum board number; defaults to 256.
    /// </summary>
    public int BoardMax { get; private set; } = 256;

    /// <summary>
    /// Address formula. "address" means the board value is the address itself;
    /// any other value uses the computed board/unit formula.
    /// </summary>
    public string FormulaExpression { get; private set; } = "address";

    /// <summary>
    /// Shape of valid addresses for the product, expressed as JSON.
    /// </summary>
    public string? UnitLabelsJson { get; private set; }

    /// <summary>
    /// Free-text description of the product.
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Whether this product is actively supported/deployed.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Calculate the device address using this product's formula and the given board/unit coordinates.
    /// For the "address" expression, returns the board value. Otherwise returns
    /// (board - 1) * UnitsPerBoard + unit.
    /// </summary>
    public int CalculateAddress(int board, int unit)
    {
        // The comparison is ordinal and case-sensitive, so "Address" takes the computed formula
        // branch.
        if (FormulaExpression == "address")
        {
            // AddressOnly: board parameter is the direct address
            return board;
        }

        // Standard computation: (board - 1) * units_per_board + unit
        return (board - 1) * UnitsPerBoard + unit;
    }
}
