/*
 * Scopes every facility operation to a layout id, and most operations also to a facility id. It
 * covers registering facilities and finding one by track block id, admission checks, train entry
 * and exit, yard parking and retrieval, single-track authority, platform assignment, meet/pass
 * resolution, grade speed limits, helper engines and hump classification. ProcessTick advances the
 * layout's facility state by elapsed time. Entry and exit events carry the block id the train
 * occupies.
 */
namespace NorraTia.Application.Interfaces;

public interface IFacilityService
{
    void RegisterFacility(Guid layoutId, Facility facility);
    void UnregisterFacility(Guid layoutId, Guid facilityId);
    IReadOnlyList<Facility> GetFacilities(Guid layoutId);
    IReadOnlyList<Facility> GetFacilities(Guid layoutId, FacilityType type);
    Facility? GetFacilityForBlock(Guid layoutId, string blockId);

    FacilityAdmissionResult CheckAdmission(Guid layoutId, Guid facilityId, FacilityAdmissionRequest request);
    FacilityEntryResult OnTrainEntered(Guid layoutId, Guid facilityId, Guid trainId, string blockId);
    void OnTrainExited(Guid layoutId, Guid facilityId, Guid trainId, string blockId);

    string ParkTrainInYard(Guid layoutId, Guid facilityId, Guid trainId);
    /// <summary>
    /// Both matchCriteria and the returned train id may be null, so callers must handle the case
    /// where no train comes back from the yard.
    /// </summary>
    Guid? RetrieveFromYard(Guid layoutId, Guid facilityId, TrainDescription? matchCriteria = null);
    IReadOnlyList<YardTrackState> GetYardState(Guid layoutId, Guid facilityId);

    bool RequestSingleTrackAuthority(Guid layoutId, Guid facilityId, Guid trainId, string direction);
    void ReleaseSingleTrackAuthority(Guid layoutId, Guid facilityId, Guid trainId);
    SingleTrackAuthorityState GetSingleTrackState(Guid layoutId, Guid facilityId);

    /// <summary>
    /// The preferred platform is optional and the returned platform may be null, so callers must
    /// handle no assignment. ReleasePlatform identifies the platform by its block id, not by the
    /// train.
    /// </summary>
    string? AssignPlatform(Guid layoutId, Guid facilityId, Guid trainId, string? preferredPlatform = null);
    void ReleasePlatform(Guid layoutId, Guid facilityId, string platformBlockId);
    StationState GetStationState(Guid layoutId, Guid facilityId);

    MeetPassResolution ResolveMeetPass(Guid layoutId, Guid facilityId, Guid train1Id, Guid train2Id);

    int CalculateGradeSpeedLimit(Guid layoutId, Guid facilityId, Guid trainId);
    bool RequiresHelperEngine(Guid layoutId, Guid facilityId, Guid trainId);

    HumpClassificationPlan StartHumpOperation(Guid layoutId, Guid facilityId, Guid trainId);
    int GetRetarderSpeed(Guid layoutId, Guid facilityId, string classificationTrackId, decimal carWeightTons);

    void ProcessTick(Guid layoutId, TimeSpan elapsed);
}
