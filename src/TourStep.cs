namespace VelteVo;

// A step anchors to a named control. Optional extra controls to mark ride
// along as `Also`.
public sealed record TourStep(
    TourStop? Stop, string Title, string Text, TourStop[]? Also = null);
