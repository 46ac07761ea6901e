using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Parts inventory item
    /// </summary>
    public class MaintenancePart : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }

        public virtual Organization Organization { get; private set; } = null!;

        public string PartName { get; private set; } = string.Empty;

        public string? PartNumber { get; private set; }

        public int Quantity { get; private set; }

        public decimal UnitCost { get; private set; }

        public string? Supplier { get; private set; }

        public int LowStockThreshold { get; private set; }

        public int CurrentStock { get; private set; }

        public string? Notes { get; private set; }

        private MaintenancePart() { } // EF Core

        public static MaintenancePart Create(
            Guid organizationId,
            string partName,
            int quantity,
            decimal unitCost,
            string? partNumber = null,
            string? supplier = null,
            int lowStockThreshold = 5)
        {
            if (string.IsNullOrWhiteSpace(partName))
                throw new ArgumentException("Part name is required", nameof(partName));
            if (quantity < 0)
                throw new ArgumentException("Quantity cannot be negative", nameof(quantity));
            if (unitCost < 0)
                throw new ArgumentException("Unit cost cannot be negative", nameof(unitCost));

            return new MaintenancePart
            {
                OrganizationId = organizationId,
                PartName = partName,
                PartNumber = partNumber,
                Quantity = quantity,
                CurrentStock = quantity,
                UnitCost = unitCost,
                Supplier = supplier,
                LowStockThreshold = lowStockThreshold,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void UpdateDetails(string partName, string? partNumber, decimal unitCost, string? supplier, int lowStockThreshold)
        {
            PartName = partName ?? throw new ArgumentException("Part name is required", nameof(partName));
            PartNumber = partNumber;
            if (unitCost < 0) throw new ArgumentException("Unit cost cannot be negative", nameof(unitCost));
            UnitCost = unitCost;
            Supplier = supplier;
            if (lowStockThreshold < 0) throw new ArgumentException("Low stock threshold cannot be negative", nameof(lowStockThreshold));
            LowStockThreshold = lowStockThreshold;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateStock(int newQuantity)
        {
            if (newQuantity < 0) throw new ArgumentException("Quantity cannot be negative", nameof(newQuantity));
            Quantity = newQuantity;
            CurrentStock = newQuantity;
            UpdatedAt = DateTime.UtcNow;
        }

        public void AddStock(int quantity)
        {
            if (quantity <= 0) throw new ArgumentException("Quantity must be positive", nameof(quantity));
            Quantity += quantity;
            CurrentStock += quantity;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RemoveStock(int quantity)
        {
            if (quantity <= 0) throw new ArgumentException("Quantity must be positive", nameof(quantity));
            if (quantity > CurrentStock)
                throw new InvalidOperationException($"Insufficient stock. Available: {CurrentStock}, Requested: {quantity}");
            Quantity -= quantity;
            CurrentStock -= quantity;
            UpdatedAt = DateTime.UtcNow;
        }

        public bool IsLowStock => CurrentStock <= LowStockThreshold;

        public void UpdateNotes(string? notes)
        {
            Notes = notes;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
