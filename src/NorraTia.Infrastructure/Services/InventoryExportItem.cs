/*
 * Flat record of one inventory item for export, holding an id, descriptive text fields, purchase
 * price and current value, and an optional purchase date.
 */
namespace NorraTia.Infrastructure.Services
{
    public class InventoryExportItem
    {
        public Guid Id { get; set; }
        /// <summary>
        /// String properties start as empty strings rather than null until they are set.
        /// </summary>
        public string RoadName { get; set; } = "";
        public string RoadNumber { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Scale { get; set; } = "";
        public string Type { get; set; } = "";
        public string Condition { get; set; } = "";
        public decimal PurchasePrice { get; set; }
        public decimal CurrentValue { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public InventoryExportItem() { }
    }
}
