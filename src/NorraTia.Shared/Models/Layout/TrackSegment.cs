/*
 * Joins two other layout elements by ID and connection type and stores no coordinates of its own.
 * Once SetLayout supplies the JmriLayout, each endpoint is found with GetTrackById and then that
 * element's GetConnectionCoords. Length, angle and midpoint are all derived from those two
 * endpoints. Before SetLayout is called, or when an ID is not found, an endpoint falls back to
 * (0,0).
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Shared.Models.Layout
{
    public class TrackSegment : LayoutTrack
    {
        /// <summary>
        /// Stays null until SetLayout is called. Every coordinate method depends on it.
        /// </summary>
        private JmriLayout _layout;

        // XML Attributes
        public string Connect1Name { get; set; } = string.Empty;
        /// <summary>
        /// Chooses which point on the element named by Connect1Name is used, for example TURNOUT_C
        /// for a turnout's diverging end.
        /// </summary>
        public ConnectionType Connect1Type { get; set; }
        public string Connect2Name { get; set; } = string.Empty;
        public ConnectionType Connect2Type { get; set; }
        public bool Dashed { get; set; }
        public bool Mainline { get; set; }
        public TrackStyle Style { get; set; }
        public float? ArcAngle { get; set; }
        public bool ArcFlipped { get; set; }
        public List<Point2D>? BezierControlPoints { get; set; }
        public bool Circle { get; set; }

        // Layout reference - set by JmriLayout
        public void SetLayout(JmriLayout layout)
        {
            _layout = layout;
        }

        // Connection methods (call back to layout)
        public Point2D GetConnect1Coords()
        {
            // Without a layout both ends are (0,0), so GetLength returns 0 and GetAngle returns 0.
            if (_layout == null)
                return new Point2D(0, 0);

            // Find the connected element and get its coordinates
            var element = _layout.GetTrackById(Connect1Name);
            return element?.GetConnectionCoords(Connect1Type) ?? new Point2D(0, 0);
        }

        public Point2D GetConnect2Coords()
        {
            if (_layout == null)
                return new Point2D(0, 0);

            var element = _layout.GetTrackById(Connect2Name);
            return element?.GetConnectionCoords(Connect2Type) ?? new Point2D(0, 0);
        }

        /// <summary>
        /// Straight-line distance between the resolved endpoints; Style, ArcAngle and Bezier points
        /// are not considered. Example: (0,0) to (3,4) gives 5.
        /// </summary>
        public float GetLength()
        {
            var p1 = GetConnect1Coords();
            var p2 = GetConnect2Coords();

            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Result is in degrees within −180 to 180. Example: (0,0) to (0,10) gives 90.
        /// </summary>
        public float GetAngle()
        {
            var p1 = GetConnect1Coords();
            var p2 = GetConnect2Coords();
            return MathF.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180 / MathF.PI;
        }
        
        // Implement abstract methods
        public override Point2D GetConnectionCoords(ConnectionType connectionType)
        {
            // Track segments don't have connection points themselves,
            // but can provide center coordinates
            var p1 = GetConnect1Coords();
            var p2 = GetConnect2Coords();
            // Returns the midpoint whatever connectionType is passed.
            return new Point2D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        }
        
        /// <summary>
        /// Yields nothing, because a segment offers no points for others to attach to.
        /// </summary>
        public override IEnumerable<ConnectionType> GetConnectionTypes()
        {
            // Track segments don't have connection points - they connect between other elements
            yield break;
        }
        
        public bool ConnectsTo(string elementId)
        {
            return Connect1Name == elementId || Connect2Name == elementId;
        }
        
        /// <summary>
        /// Connect1Name is checked first, so a segment with both ends on the same element returns
        /// end 2. An unknown ID returns (empty, NONE).
        /// </summary>
        public (string Id, ConnectionType Type) GetOtherEnd(string elementId)
        {
            if (Connect1Name == elementId)
                return (Connect2Name, Connect2Type);
            if (Connect2Name == elementId)
                return (Connect1Name, Connect1Type);
            return (string.Empty, ConnectionType.NONE);
        }
    }
}
