using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Card of one car standing in the yard: its marks, status badges and where it stands.</summary>
public sealed record YardCarCard(YardCar Car)
{
    public string DisplayName => Car.ReportingMarks;
    public bool IsBroken => Car.IsBadOrder;
    public bool IsHazard => Car.IsHazmat;
    public bool IsFugitive => Car.IsForeign;
    public string CarType => Car.CarType;
    public string TrackName => Car.TrackName;
    public string StatusText => Car.Status;
}
