/*
 * Permanently removes all data one organization owns, working through its tables so that rows
 * holding references are deleted or unlinked before the rows they point to. Two mechanisms
 * alternate: tracked loads marked with RemoveRange and flushed by SaveChangesAsync, where EF Core
 * orders the statements within each flush, and ExecuteDeleteAsync calls that send a set-based
 * DELETE at once, in exactly the order written. Parent ids that some child tables are matched by
 * are read up front, and nullable references are cleared through entity setters or raw SQL updates
 * before their targets go. Every query uses IgnoreQueryFilters, so rows hidden by global query
 * filters are removed as well.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Entities.PanelPro.Automation;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Account;

public partial class ProcessAccountDeletionsCommandHandler : ICommandHandler<ProcessAccountDeletionsCommand, ProcessAccountDeletionsResult>
{
    /// <summary>
    /// Hard-deletes every org-scoped row owned by the organization, child tables first.
    /// </summary>
    private async Task DeleteCoreDataAsync(Guid orgId, CancellationToken cancellationToken)
    {
        // The method starts no transaction of its own. Unless the caller supplies one, each
        // SaveChangesAsync, bulk delete and raw update commits separately. A failure or
        // cancellation partway leaves the steps already run in place.
        _logger.LogInformation("Phase 3: Deleting core data for org {OrgId}", orgId);

        // Photos and documents are flushed in a save of their own before any ids are gathered.
        // IgnoreQueryFilters, here and on every later query, makes rows hidden by any global query
        // filters on the model visible, so they are deleted too.
        var photos = await _context.Photos.IgnoreQueryFilters()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Photos.RemoveRange(photos);
        var documents = await _context.Documents.IgnoreQueryFilters()
            .Where(d => d.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Documents.RemoveRange(documents);
        // This save sends only the photo and document DELETEs, so they are committed before the
        // rest of the teardown starts.
        await _context.SaveChangesAsync(cancellationToken);

        // Layout ids are captured while the layouts still exist. They drive the layout-child
        // filters in the block below, the hardware-connection lookup and the per-layout reference
        // clearing near the end, all of which run before the layouts themselves are removed.
        // Example: an org with no layouts yields an empty list, every Contains filter on it
        // matches no rows, and the loop near the end does not run.
        var layoutIds = await _context.Layouts.IgnoreQueryFilters()
            .Where(l => l.OrganizationId == orgId)
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);

        // Raw SQL is sent through DbContext.Database, so the context is cast once here. Any other
        // implementation fails at this point with InvalidOperationException, after photos and
        // documents have already been deleted.
        var db = _context as DbContext
            ?? throw new InvalidOperationException("Account purge teardown requires a DbContext-backed IApplicationDbContext.");

        // These id lists are all read before any of their parent rows are deleted, because the
        // child tables removed later are matched by parent id rather than by organization. Once a
        // parent table is bulk-deleted, its ids could no longer be found by querying it.
        var interlockingIds = await _context.Interlockings.IgnoreQueryFilters()
            .Where(i => i.OrganizationId == orgId)
            .Select(i => i.Id)
            .ToListAsync(cancellationToken);
        // OpsSessions and OperatingSessions are separate tables with separate child sets.
        // OpsJobAssignments and OpsSessionParticipants are matched by this list, while
        // JobAssignments and SessionParticipants are matched by the next one.
        var opsSessionIds = await _context.OpsSessions.IgnoreQueryFilters()
            .Where(s => s.OrganizationId == orgId)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);
        var simSessionIds = await _context.OperatingSessions.IgnoreQueryFilters()
            .Where(s => s.OrganizationId == orgId)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);
        // Switch list and timetable entry ids let SwitchMoves and TimetableStops be deleted before
        // their parents are bulk-deleted later in the same block.
        var switchListIds = await _context.SwitchLists.IgnoreQueryFilters()
            .Where(s => s.OrganizationId == orgId)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);
        var timetableEntryIds = await _context.TimetableEntries.IgnoreQueryFilters()
            .Where(e => e.OrganizationId == orgId)
            .Select(e => e.Id)
            .ToListAsync(cancellationToken);
        // Hardware connections are found through the org's layout ids, not an organization column.
        // The resulting ids select both the connections and their DriverConfigChangeAudits, so the
        // audits can be removed first.
        var hwConnIds = await _context.LayoutHardwareConnections.IgnoreQueryFilters()
            .Where(c => layoutIds.Contains(c.LayoutId))
            .Select(c => c.Id)
            .ToListAsync(cancellationToken);
        // Power district ids let PowerDistrictEdges be removed ahead of the districts, which are
        // deleted near the end of the bulk sequence.
        var powerDistrictIds = await _context.PowerDistricts.IgnoreQueryFilters()
            .Where(p => p.OrganizationId == orgId)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // This block runs for every org, with or without layouts: its tables are org-scoped, and
        // the filters on layout ids simply match nothing when the org owns no layout.
        {
            // ExecuteDeleteAsync sends its DELETE straight to the database and bypasses the change
            // tracker, so these first three deletes take effect before anything in this block is
            // loaded. The later control table members query with the same org filter therefore
            // finds none of these rows.
            await _context.ControlTableMembers.IgnoreQueryFilters()
                .Where(m => m.OrganizationId == orgId)
                .ExecuteDeleteAsync(cancellationToken);
            // Interlocking routes are matched by the interlocking ids read above; an empty id list
            // matches nothing.
            await _context.InterlockingRoutes.IgnoreQueryFilters()
                .Where(r => interlockingIds.Contains(r.InterlockingId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.PanelItems.IgnoreQueryFilters()
                .Where(p => p.OrganizationId == orgId)
                .ExecuteDeleteAsync(cancellationToken);

            // ExecuteSqlRawAsync turns the {0} placeholder into a database parameter built from
            // the array, so orgId is not spliced into the SQL text. Clearing this column for the
            // whole org up front means whatever it references can be deleted later in the block
            // without these profile rows, which are only removed after the block, still pointing
            // at it.
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE LocomotiveResourceProfiles SET ResetFacilityNodeId = NULL WHERE OrganizationId = {0}",
                new object[] { orgId }, cancellationToken);

            // Layout children and signalling relations
            var sensors = await _context.LayoutSensors.IgnoreQueryFilters()
                .Where(s => layoutIds.Contains(s.LayoutId))
                .ToListAsync(cancellationToken);
            // RemoveRange only marks the loaded entities as Deleted. Nothing reaches the database
            // until the next SaveChangesAsync, which sends the sensor, signal head and signalling
            // relation deletes together in an order EF Core derives from the relationships in its
            // model.
            _context.LayoutSensors.RemoveRange(sensors);
            var signalHeads = await _context.LayoutSignalHeads.IgnoreQueryFilters()
                .Where(sh => layoutIds.Contains(sh.LayoutId))
                .ToListAsync(cancellationToken);
            _context.LayoutSignalHeads.RemoveRange(signalHeads);
            var signalingRelations = await _context.SignalingRelations.IgnoreQueryFilters()
                .Where(r => r.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.SignalingRelations.RemoveRange(signalingRelations);
            var signalingRelationOverrides = await _context.SignalingRelationOverrides.IgnoreQueryFilters()
                .Where(o => o.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.SignalingRelationOverrides.RemoveRange(signalingRelationOverrides);
            // This flush commits the first group before signal masts, routes and turnouts are
            // loaded, so those later deletes never run while the rows removed here still exist.
            await _context.SaveChangesAsync(cancellationToken);

            // Signal masts, routes, turnouts, track segments, schedule successors, group members
            // and groups are queued from here on but not flushed until the save that follows the
            // schedule detaching. They go in one batch with those schedule updates.
            var signalMasts = await _context.LayoutSignalMasts.IgnoreQueryFilters()
                .Where(sm => layoutIds.Contains(sm.LayoutId))
                .ToListAsync(cancellationToken);
            _context.LayoutSignalMasts.RemoveRange(signalMasts);
            var layoutRoutes = await _context.LayoutRoutes.IgnoreQueryFilters()
                .Where(r => layoutIds.Contains(r.LayoutId))
                .ToListAsync(cancellationToken);
            _context.LayoutRoutes.RemoveRange(layoutRoutes);
            var turnouts = await _context.LayoutTurnouts.IgnoreQueryFilters()
                .Where(t => layoutIds.Contains(t.LayoutId))
                .ToListAsync(cancellationToken);
            _context.LayoutTurnouts.RemoveRange(turnouts);
            var trackSegments = await _context.LayoutTrackSegments.IgnoreQueryFilters()
                .Where(ts => layoutIds.Contains(ts.LayoutId))
                .ToListAsync(cancellationToken);
            _context.LayoutTrackSegments.RemoveRange(trackSegments);
            var scheduleSuccessors = await _context.ScheduleSuccessors.IgnoreQueryFilters()
                .Where(s => s.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.ScheduleSuccessors.RemoveRange(scheduleSuccessors);
            var scheduleGroupMembers = await _context.ScheduleGroupMembers.IgnoreQueryFilters()
                .Where(m => m.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.ScheduleGroupMembers.RemoveRange(scheduleGroupMembers);
            var scheduleGroups = await _context.ScheduleGroups.IgnoreQueryFilters()
                .Where(g => g.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.ScheduleGroups.RemoveRange(scheduleGroups);

            // Detach schedules from train descriptions before the descriptions go
            var gatedSchedules = await _context.OperationsSchedules.IgnoreQueryFilters()
                .Where(s => s.OrganizationId == orgId && s.TrainDescriptionId != null)
                .ToListAsync(cancellationToken);
            // Only schedules that still have a train description are loaded.
            // SetTrainDescription(null) marks each one modified, and the save below writes the
            // cleared references along with every delete queued since the previous save.
            foreach (var schedule in gatedSchedules)
            {
                schedule.SetTrainDescription(null);
            }
            await _context.SaveChangesAsync(cancellationToken);
            // The schedules are detached once their cleared reference is saved. The tracker then
            // stops holding instances whose rows are later removed by the set-based delete of
            // OperationsSchedules, which the tracker cannot see.
            foreach (var schedule in gatedSchedules)
            {
                _context.Entry(schedule).State = EntityState.Detached;
            }

            var controlTableMembers = await _context.ControlTableMembers.IgnoreQueryFilters()
                .Where(m => m.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.ControlTableMembers.RemoveRange(controlTableMembers);
            // Control tables, operator pins, transfer points and facilities share one flush. EF
            // Core orders their DELETEs by the relationships it knows between them, so the order
            // of these lines does not decide the order of the statements.
            var controlTables = await _context.ControlTables.IgnoreQueryFilters()
                .Where(c => c.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.ControlTables.RemoveRange(controlTables);
            var operatorPins = await _context.OperatorPins.IgnoreQueryFilters()
                .Where(p => p.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.OperatorPins.RemoveRange(operatorPins);
            var transferPoints = await _context.TransferPoints.IgnoreQueryFilters()
                .Where(t => t.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.TransferPoints.RemoveRange(transferPoints);
            var facilities = await _context.Facilities.IgnoreQueryFilters()
                .Where(f => f.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.Facilities.RemoveRange(facilities);
            await _context.SaveChangesAsync(cancellationToken);

            // Spur schedule items and spur schedules are queued here but flushed by the save after
            // the load references are cleared. They go in the same batch as those updates and the
            // manufacturing chain deletes.
            var spurScheduleItems = await _context.SpurScheduleItems.IgnoreQueryFilters()
                .Where(i => i.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.SpurScheduleItems.RemoveRange(spurScheduleItems);
            var spurSchedules = await _context.SpurSchedules.IgnoreQueryFilters()
                .Where(s => s.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.SpurSchedules.RemoveRange(spurSchedules);

            // Trains that still use an operations route have that reference cleared and saved
            // before the routes are removed in the following batch. A later tracking query on
            // Trains returns these same instances, because EF Core resolves them by key against
            // the tracker.
            var routedTrains = await _context.Trains.IgnoreQueryFilters()
                .Where(t => t.OrganizationId == orgId && t.OperationsRouteId != null)
                .ToListAsync(cancellationToken);
            foreach (var train in routedTrains)
            {
                train.SetOperationsRoute(null);
            }

            var manufacturingChains = await _context.ManufacturingChains.IgnoreQueryFilters()
                .Where(m => m.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.ManufacturingChains.RemoveRange(manufacturingChains);

            // Rolling stock and car cards holding a current load have it set to null. The save
            // below writes these updates before car load definitions and the rest of the next
            // batch are removed.
            var loadedRollingStock = await _context.RollingStocks.IgnoreQueryFilters()
                .Where(r => r.OrganizationId == orgId && r.CurrentLoadId != null)
                .ToListAsync(cancellationToken);
            foreach (var rollingStock in loadedRollingStock)
            {
                rollingStock.SetCurrentLoad(null);
            }
            var loadedCarCards = await _context.CarCards.IgnoreQueryFilters()
                .Where(c => c.OrganizationId == orgId && c.CurrentLoadId != null)
                .ToListAsync(cancellationToken);
            foreach (var carCard in loadedCarCards)
            {
                carCard.SetCurrentLoad(null);
            }
            // Flushes the spur, route, load and manufacturing chain changes queued since the
            // previous save as one batch.
            await _context.SaveChangesAsync(cancellationToken);

            var routeLocations = await _context.OperationsRouteLocations.IgnoreQueryFilters()
                .Where(l => l.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.OperationsRouteLocations.RemoveRange(routeLocations);
            var operationsRoutes = await _context.OperationsRoutes.IgnoreQueryFilters()
                .Where(r => r.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.OperationsRoutes.RemoveRange(operationsRoutes);
            // Every org train is loaded here, including the routed ones already tracked. All of
            // them are marked Deleted together with the route locations and routes they no longer
            // reference.
            var trains = await _context.Trains.IgnoreQueryFilters()
                .Where(t => t.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.Trains.RemoveRange(trains);
            var carLoadDefinitions = await _context.CarLoadDefinitions.IgnoreQueryFilters()
                .Where(c => c.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.CarLoadDefinitions.RemoveRange(carLoadDefinitions);
            await _context.SaveChangesAsync(cancellationToken);

            // Pattern lines get a save of their own, so they are gone before the description
            // entries and descriptions are touched. The schedules' links to those descriptions
            // were already cleared and saved further up.
            var patternLines = await _context.TrainDescriptionPatternLines.IgnoreQueryFilters()
                .Where(l => l.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.TrainDescriptionPatternLines.RemoveRange(patternLines);
            await _context.SaveChangesAsync(cancellationToken);

            var descriptionEntries = await _context.TrainDescriptionEntries.IgnoreQueryFilters()
                .Where(e => e.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.TrainDescriptionEntries.RemoveRange(descriptionEntries);
            var trainDescriptions = await _context.TrainDescriptions.IgnoreQueryFilters()
                .Where(d => d.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.TrainDescriptions.RemoveRange(trainDescriptions);
            await _context.SaveChangesAsync(cancellationToken);

            // Bulk deletes, child-first
            await _context.Set<AssetTransfer>().IgnoreQueryFilters()
                .Where(a => a.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Each bulk delete here is sent and completed before the next begins, so the written
            // order is the order the database sees. Moving a line below its parent table's delete
            // would run the parent DELETE while referencing rows still exist. Types such as
            // AssetTransfer are reached through Set<T>() rather than a named property.
            await _context.WaybillSteps.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.BadOrderOverlays.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.SpecialWaybills.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.EmptyCarOrders.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.IndustryProductions.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.Set<LayoutIndustryAnchor>().IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.MineBlockCards.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.UnitTrains.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.Set<LayoutStationAnchor>().IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Edges are matched through the district ids read earlier; the districts themselves
            // are bulk-deleted near the end of this sequence.
            await _context.PowerDistrictEdges.IgnoreQueryFilters()
                .Where(x => powerDistrictIds.Contains(x.PowerDistrictId)).ExecuteDeleteAsync(cancellationToken);
            // Audits are removed by connection id here, well before the connections themselves.
            await _context.DriverConfigChangeAudits.IgnoreQueryFilters()
                .Where(x => hwConnIds.Contains(x.LayoutHardwareConnectionId)).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcRoleSkillBaseline.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Stops are matched by the timetable entry ids gathered before any deletes; the
            // entries follow further down.
            await _context.TimetableStops.IgnoreQueryFilters()
                .Where(x => timetableEntryIds.Contains(x.TimetableEntryId)).ExecuteDeleteAsync(cancellationToken);
            await _context.SessionScores.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OpsJobAssignments.IgnoreQueryFilters()
                .Where(x => opsSessionIds.Contains(x.OpsSessionId)).ExecuteDeleteAsync(cancellationToken);
            await _context.CapturedFormEntries.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // OperatingSessionId is nullable on job assignments. Only rows tied to one of this
            // org's operating sessions match; assignments with no session are not matched here and
            // stay in place.
            await _context.JobAssignments.IgnoreQueryFilters()
                .Where(x => x.OperatingSessionId != null && simSessionIds.Contains(x.OperatingSessionId.Value))
                .ExecuteDeleteAsync(cancellationToken);
            // Session participants belong to the OperatingSessions ids, while
            // OpsSessionParticipants below use the OpsSessions ids.
            await _context.SessionParticipants.IgnoreQueryFilters()
                .Where(x => simSessionIds.Contains(x.OperatingSessionId)).ExecuteDeleteAsync(cancellationToken);
            await _context.Waybills.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.CarCards.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OpsSessionParticipants.IgnoreQueryFilters()
                .Where(x => opsSessionIds.Contains(x.OpsSessionId)).ExecuteDeleteAsync(cancellationToken);
            await _context.PanelLayers.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.RuleOverrides.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.RuleOverrideSessions.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Switch moves are matched by the switch list ids read up front, ahead of the switch
            // list delete further down.
            await _context.SwitchMoves.IgnoreQueryFilters()
                .Where(x => switchListIds.Contains(x.SwitchListId)).ExecuteDeleteAsync(cancellationToken);
            await _context.SafetyViolationLogs.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.TrainOrders.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.TrackAuthorities.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OpsCarCards.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcEvolutionLog.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcSessionAssignments.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcSessionConversations.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcSessionMemory.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcSessionSkills.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.NpcSessionSubagents.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutEquipmentAssignments.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutIndustries.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.PanelDefinitions.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.SwitchboardCells.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.TrackWarrants.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Timetable entries and switch lists go only after their stops and moves above.
            await _context.TimetableEntries.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.SwitchLists.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.SwitchboardPanels.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Both session tables are cleared after every child matched by their ids above.
            await _context.OpsSessions.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OperatingSessions.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OperationsSchedules.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OperationsLocations.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutNetworkConnections.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.PlantSessions.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.MowAssetInventories.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.SlowOrderLogs.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.TrackConditionSegments.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.WorkWindows.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.Set<BranchingRule>().IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Graph edges are removed before graph nodes, and milestones before capital programs,
            // following the same child-first rule.
            await _context.LayoutGraphEdges.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.CommodityAssignments.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.Set<Group>().IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutReporters.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutGraphNodes.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.CapitalProgramMilestones.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.CapitalPrograms.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Rules and ruleset bindings are deleted before the rulesets.
            await _context.LayoutRules.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutRulesetBindings.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutRulesets.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutSafetyConfigs.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Connections are matched by the ids found through the layouts rather than by
            // organization, the same way they were collected.
            await _context.LayoutHardwareConnections.IgnoreQueryFilters()
                .Where(x => hwConnIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
            await _context.LayoutInstanceRegistrations.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LocomotiveConsists.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.CrewChangePoints.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.Set<DesktopServiceRegistration>().IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.HardwareBindings.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OperationsEvents.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.OperationsVariables.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            // Districts are removed after their edges, which went near the top of this sequence.
            await _context.PowerDistricts.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.Set<PuzzleGraphTemplate>().IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.TrainmasterIncidents.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.LocomotiveCards.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.AutomationRules.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
            await _context.SignalLogicRules.IgnoreQueryFilters()
                .Where(x => x.OrganizationId == orgId).ExecuteDeleteAsync(cancellationToken);
        }

        // Clear rolling stock references before kernels and sound profiles go
        var profiledRollingStock = await _context.RollingStocks.IgnoreQueryFilters()
            .Where(r => r.OrganizationId == orgId && (r.KernelId != null || r.RcSoundProfileId != null))
            .ToListAsync(cancellationToken);
        // Stock pointing at a kernel or a sound profile has both references cleared, even where
        // only one of the ids was set. The save writes these updates before kernels and profiles
        // are queued.
        foreach (var rollingStock in profiledRollingStock)
        {
            rollingStock.SetKernel(null, false);
            rollingStock.SetRcSoundProfile(null);
        }
        await _context.SaveChangesAsync(cancellationToken);

        var kernels = await _context.Kernels.IgnoreQueryFilters()
            .Where(k => k.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Kernels, sound profile events, sound profiles and freight types share the next save,
        // with events queued before their profiles.
        _context.Kernels.RemoveRange(kernels);
        var soundProfileEvents = await _context.RcSoundProfileEvents.IgnoreQueryFilters()
            .Where(e => e.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.RcSoundProfileEvents.RemoveRange(soundProfileEvents);
        var soundProfiles = await _context.RcSoundProfiles.IgnoreQueryFilters()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.RcSoundProfiles.RemoveRange(soundProfiles);
        var freightTypes = await _context.FreightTypes.IgnoreQueryFilters()
            .Where(f => f.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.FreightTypes.RemoveRange(freightTypes);
        await _context.SaveChangesAsync(cancellationToken);

        // Mast appearances, mast types, speed bands and the two locomotive profile sets queued
        // from here have no save of their own. They are flushed by the save after the decoder
        // references are cleared, in one batch with those updates.
        var mastAppearances = await _context.MastAppearances.IgnoreQueryFilters()
            .Where(a => a.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.MastAppearances.RemoveRange(mastAppearances);
        var mastTypes = await _context.MastTypes.IgnoreQueryFilters()
            .Where(m => m.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.MastTypes.RemoveRange(mastTypes);
        var speedBands = await _context.SignalSpeedBands.IgnoreQueryFilters()
            .Where(b => b.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.SignalSpeedBands.RemoveRange(speedBands);
        var physicsProfiles = await _context.LocomotivePhysicsProfiles.IgnoreQueryFilters()
            .Where(pp => pp.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.LocomotivePhysicsProfiles.RemoveRange(physicsProfiles);
        // The facility reference on these profiles was already cleared by raw SQL inside the
        // block above.
        var resourceProfiles = await _context.LocomotiveResourceProfiles.IgnoreQueryFilters()
            .Where(rp => rp.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.LocomotiveResourceProfiles.RemoveRange(resourceProfiles);

        // Clear decoder definition references before the definitions go
        var decodedRollingStock = await _context.RollingStocks.IgnoreQueryFilters()
            .Where(rs => rs.OrganizationId == orgId && rs.DecoderDefinitionId != null)
            .ToListAsync(cancellationToken);
        // Rolling stock and decoder configurations both hold decoder definition references. Both
        // are cleared and saved before the definitions are queued.
        foreach (var rollingStock in decodedRollingStock)
        {
            rollingStock.SetDecoderDefinition(null);
        }
        var decoderConfigurations = await _context.DecoderConfigurations.IgnoreQueryFilters()
            .Where(dc => dc.OrganizationId == orgId && dc.DecoderDefinitionId != null)
            .ToListAsync(cancellationToken);
        foreach (var decoderConfiguration in decoderConfigurations)
        {
            decoderConfiguration.SetDecoderDefinition(null);
        }
        await _context.SaveChangesAsync(cancellationToken);

        var decoderDefinitions = await _context.DecoderDefinitions.IgnoreQueryFilters()
            .Where(dd => dd.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Definitions get their own flush once no stock or configuration refers to them.
        _context.DecoderDefinitions.RemoveRange(decoderDefinitions);
        await _context.SaveChangesAsync(cancellationToken);

        // Each layout costs two parameterized UPDATEs, so an org with 3 layouts issues 6
        // statements. The filters use the layout id alone, with no organization condition. User
        // profiles and layouts in other orgs that point at these layouts are therefore unlinked
        // too, before the layouts are removed.
        foreach (var layoutId in layoutIds)
        {
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE UserOperationsProfiles SET FavoriteLayoutId = NULL WHERE FavoriteLayoutId = {0}",
                new object[] { layoutId }, cancellationToken);
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE Layouts SET ForkSourceId = NULL WHERE ForkSourceId = {0}",
                new object[] { layoutId }, cancellationToken);
        }

        // Layouts go only after every layout-scoped child above. Locations, maintenance records,
        // valuations and all remaining rolling stock share this flush, and the rolling stock
        // instances loaded earlier are the same tracked objects.
        var layouts = await _context.Layouts.IgnoreQueryFilters()
            .Where(l => l.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Layouts.RemoveRange(layouts);
        var locations = await _context.Locations.IgnoreQueryFilters()
            .Where(l => l.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Locations.RemoveRange(locations);
        var maintenanceRecords = await _context.MaintenanceRecords.IgnoreQueryFilters()
            .Where(mr => mr.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.MaintenanceRecords.RemoveRange(maintenanceRecords);
        var valuations = await _context.Valuations.IgnoreQueryFilters()
            .Where(v => v.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Valuations.RemoveRange(valuations);
        var rollingStocks = await _context.RollingStocks.IgnoreQueryFilters()
            .Where(rs => rs.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.RollingStocks.RemoveRange(rollingStocks);
        await _context.SaveChangesAsync(cancellationToken);

        // Archives are queued now and flushed with the kit, event, loan, wishlist and listing
        // deletes at the final save.
        var archives = await _context.Archives.IgnoreQueryFilters()
            .Where(a => a.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Archives.RemoveRange(archives);

        // Kit ids are read first because kit items are matched by kit rather than by organization.
        // With no kits, the items query is skipped entirely, saving a round trip. With kits, the
        // items are queued before the kits, so both go in the final flush.
        var kitIds = await _context.Kits.IgnoreQueryFilters()
            .Where(k => k.OrganizationId == orgId)
            .Select(k => k.Id)
            .ToListAsync(cancellationToken);
        if (kitIds.Count > 0)
        {
            var kitItems = await _context.KitItems.IgnoreQueryFilters()
                .Where(ki => kitIds.Contains(ki.KitId))
                .ToListAsync(cancellationToken);
            _context.KitItems.RemoveRange(kitItems);
        }

        var kits = await _context.Kits.IgnoreQueryFilters()
            .Where(k => k.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Kits.RemoveRange(kits);
        var events = await _context.Events.IgnoreQueryFilters()
            .Where(e => e.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Events.RemoveRange(events);
        var loans = await _context.Loans.IgnoreQueryFilters()
            .Where(l => l.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Loans.RemoveRange(loans);
        var equipmentLoans = await _context.EquipmentLoans.IgnoreQueryFilters()
            .Where(el => el.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.EquipmentLoans.RemoveRange(equipmentLoans);
        var wishlists = await _context.Wishlists.IgnoreQueryFilters()
            .Where(w => w.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Wishlists.RemoveRange(wishlists);
        var marketplaceListings = await _context.MarketplaceListings.IgnoreQueryFilters()
            .Where(ml => ml.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.MarketplaceListings.RemoveRange(marketplaceListings);
        // This final save commits everything queued since the rolling stock flush.
        await _context.SaveChangesAsync(cancellationToken);

        // Logged only when every step above has completed; an exception at any step skips it.
        _logger.LogInformation("Phase 3 complete for org {OrgId}", orgId);
    }
}
