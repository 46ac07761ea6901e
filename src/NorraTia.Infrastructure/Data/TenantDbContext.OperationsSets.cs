/*
 * Adds to the tenant data context two setters that store the current tenant and user ids in fields
 * of the class, plus a block of entity sets for schedules, groups, facilities, signaling, freight
 * and commodities, operations routes, sound profiles and content. Each set is an expression-bodied
 * property over Set<T>(), so no backing field is kept for it and the context supplies the set on
 * every read. The setters only store the ids; none of the set properties here consults them.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.Content;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    /// <summary>
    /// Overwrites the stored tenant id only when the new value differs, so repeating a call with
    /// the same id leaves the field untouched; being virtual, a subclass can change how the id is
    /// taken.
    /// </summary>
    public virtual void SetTenantId(Guid tenantId)
    {
        if (_tenantId != tenantId)
        {
            _tenantId = tenantId;
        }
    }

    /// <summary>
    /// Unlike SetTenantId this assigns unconditionally, so the last call always wins, including a
    /// repeat of the same id.
    /// </summary>
    public virtual void SetUserId(Guid userId)
    {
        _userId = userId;
    }

    /// <summary>
    /// This and every set below runs Set&lt;T&gt;() on each read against this context instance; a
    /// type the model does not include fails when the set is queried, not when the property is
    /// read.
    /// </summary>
    public DbSet<VisionPricingConfig> VisionPricingConfigs => Set<VisionPricingConfig>();

    public DbSet<PhysicsProfile> PhysicsProfiles => Set<PhysicsProfile>();

    public DbSet<PhysicsClassDefault> PhysicsClassDefaults => Set<PhysicsClassDefault>();

    public DbSet<ScheduleStep> ScheduleSteps => Set<ScheduleStep>();

    public DbSet<Group> Groups => Set<Group>();

    public DbSet<GroupMember> GroupMembers => Set<GroupMember>();

    public DbSet<AssetTransfer> AssetTransfers => Set<AssetTransfer>();

    public DbSet<TrainDescription> TrainDescriptions => Set<TrainDescription>();

    public DbSet<TrainDescriptionEntry> TrainDescriptionEntries => Set<TrainDescriptionEntry>();

    public DbSet<TrainDescriptionPatternLine> TrainDescriptionPatternLines => Set<TrainDescriptionPatternLine>();

    public DbSet<LocomotivePhysicsProfile> LocomotivePhysicsProfiles => Set<LocomotivePhysicsProfile>();

    public DbSet<LocomotiveResourceProfile> LocomotiveResourceProfiles => Set<LocomotiveResourceProfile>();

    public DbSet<DecoderDefinition> DecoderDefinitions => Set<DecoderDefinition>();

    public DbSet<ScheduleSuccessor> ScheduleSuccessors => Set<ScheduleSuccessor>();

    public DbSet<ScheduleGroup> ScheduleGroups => Set<ScheduleGroup>();

    public DbSet<ScheduleGroupMember> ScheduleGroupMembers => Set<ScheduleGroupMember>();

    public DbSet<Facility> Facilities => Set<Facility>();

    public DbSet<TransferPoint> TransferPoints => Set<TransferPoint>();

    public DbSet<ControlTable> ControlTables => Set<ControlTable>();

    public DbSet<ControlTableMember> ControlTableMembers => Set<ControlTableMember>();

    public DbSet<OperatorPin> OperatorPins => Set<OperatorPin>();

    public DbSet<MastType> MastTypes => Set<MastType>();

    public DbSet<MastAppearance> MastAppearances => Set<MastAppearance>();

    public DbSet<SignalSpeedBand> SignalSpeedBands => Set<SignalSpeedBand>();

    public DbSet<SignalingRelation> SignalingRelations => Set<SignalingRelation>();

    public DbSet<SignalingRelationOverride> SignalingRelationOverrides => Set<SignalingRelationOverride>();

    public DbSet<FreightType> FreightTypes => Set<FreightType>();

    public DbSet<CommodityCategory> CommodityCategories => Set<CommodityCategory>();

    public DbSet<CommodityCrosswalk> CommodityCrosswalks => Set<CommodityCrosswalk>();

    public DbSet<CommodityEraProfile> CommodityEraProfiles => Set<CommodityEraProfile>();

    public DbSet<CarLoadDefinition> CarLoadDefinitions => Set<CarLoadDefinition>();

    public DbSet<SpurSchedule> SpurSchedules => Set<SpurSchedule>();

    public DbSet<SpurScheduleItem> SpurScheduleItems => Set<SpurScheduleItem>();

    public DbSet<Kernel> Kernels => Set<Kernel>();

    public DbSet<ManufacturingChain> ManufacturingChains => Set<ManufacturingChain>();

    public DbSet<OperationsRoute> OperationsRoutes => Set<OperationsRoute>();

    public DbSet<OperationsRouteLocation> OperationsRouteLocations => Set<OperationsRouteLocation>();

    public DbSet<RcSoundProfile> RcSoundProfiles => Set<RcSoundProfile>();

    public DbSet<RcSoundProfileEvent> RcSoundProfileEvents => Set<RcSoundProfileEvent>();

    public DbSet<ContentBundle> ContentBundles => Set<ContentBundle>();

    public DbSet<ContentItem> ContentItems => Set<ContentItem>();
}
