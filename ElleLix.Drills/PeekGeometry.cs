/*
 * Places peek positions around an anchor relative to a victim: the constructor stores a unit
 * vector pointing away from the victim plus its perpendicular, and the point methods offset the
 * anchor along them. Height always stays the anchor's.
 */
namespace ElleLix.Drills;

public enum PeekStyle
{
    Wide,
    Jiggle,
    Hold,
}

public sealed class PeekGeometry
{
    private readonly double _anchorX;
    private readonly double _anchorY;
    private readonly double _anchorZ;
    private readonly double _backX;
    private readonly double _backY;
    private readonly double _lateralX;
    private readonly double _lateralY;

    public PeekGeometry(double anchorX, double anchorY, double anchorZ, double victimX, double victimY)
    {
        _anchorX = anchorX;
        _anchorY = anchorY;
        _anchorZ = anchorZ;
        var outboundX = victimX - anchorX;
        var outboundY = victimY - anchorY;
        var outboundLength = Math.Sqrt((outboundX * outboundX) + (outboundY * outboundY));

        // Below one unit the direction is left undefined: both vectors stay zero, so every
        // returned point is the anchor itself.
        if (outboundLength < 1)
        {
            _backX = 0;
            _backY = 0;
            _lateralX = 0;
            _lateralY = 0;
            return;
        }

        _backX = -outboundX / outboundLength;
        _backY = -outboundY / outboundLength;
        // Lateral is the back vector turned a quarter turn, so back (0, -1) gives lateral (1, 0).
        _lateralX = -_backY;
        _lateralY = _backX;
    }

    public PeekPoint HoldPoint(double depthUnits)
    {
        return new PeekPoint(
            _anchorX + (_backX * depthUnits),
            _anchorY + (_backY * depthUnits),
            _anchorZ);
    }

    /// The reference's own excursion at <paramref name="progress"/> through the cycle: depth recedes linearly to
    /// zero (the fully exposed apex) while the lateral offset swells by the same amount.
    public PeekPoint Along(double depthUnits, double lateralUnits, double progress)
    {
        var amount = Math.Clamp(progress, 0, 1);
        // With depth 40, lateral 20 and progress 0.25, the point sits 30 units back and 5 across.
        var remainingDepth = depthUnits * (1 - amount);
        return new PeekPoint(
            _anchorX + (_backX * remainingDepth) + (_lateralX * lateralUnits * amount),
            _anchorY + (_backY * remainingDepth) + (_lateralY * lateralUnits * amount),
            _anchorZ);
    }

    public double HoldDistance(double depthUnits, double lateralUnits)
    {
        // Straight-line length of the offset, so 30 and 40 give 50, whatever the anchor or
        // direction.
        return Math.Sqrt((depthUnits * depthUnits) + (lateralUnits * lateralUnits));
    }
}
