using System.Collections.Generic;

namespace NorraTia.Shared.Models.Layout
{
    public enum PointType
    {
        ANCHOR,           // Simple connection point (up to 2 connections)
        END_BUMPER,      // End of track (1 connection max)
        EDGE_CONNECTOR   // Connection to another panel (1 connection, but linked to another panel)
    }

    /// <summary>
    /// Every connection meets at Position; an anchor accepts two track segments, the other types
    /// accept one.
    /// </summary>
    public class PositionablePoint : LayoutTrack
    {
        // XML Attributes
        public PointType Type { get; set; }
        public Point2D Position { get; set; }

        // Connection IDs (point to track segments)
        public string? Connect1 { get; set; }
        public string? Connect1Name {
            get { return Connect1; }
            set { Connect1 = value; }
        }
        public string? Connect2 { get; set; }      // Only for ANCHOR type
        public string? Connect2Name {
            get { return Connect2; }
            set { Connect2 = value; }
        }

        // For EDGE_CONNECTOR only
        public string? LinkedPanelId { get; set; }  // ID of the other panel
        public string? LinkedPointId { get; set; }  // ID of the linked point on other panel

        // Helper properties
        public int MaxConnections => Type == PointType.ANCHOR ? 2 : 1;
        /// <summary>
        /// Null and empty both count as a free slot.
        /// </summary>
        public int ConnectionCount => (string.IsNullOrEmpty(Connect1) ? 0 : 1) + (string.IsNullOrEmpty(Connect2) ? 0 : 1);
        public bool CanConnect => ConnectionCount < MaxConnections;

        public override Point2D GetConnectionCoords(ConnectionType connectionType)
        {
            return Position;  // All connections at same point
        }

        public override IEnumerable<ConnectionType> GetConnectionTypes()
        {
            yield return ConnectionType.POS_POINT;
        }

        /// <summary>
        /// Fills Connect1 first; Connect2 is used only by an anchor. Returns false when full, and
        /// the same ID can be added twice.
        /// </summary>
        public bool AddConnection(string trackSegmentId)
        {
            if (string.IsNullOrEmpty(Connect1))
            {
                Connect1 = trackSegmentId;
                return true;
            }
            else if (Type == PointType.ANCHOR && string.IsNullOrEmpty(Connect2))
            {
                Connect2 = trackSegmentId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removing Connect1 moves Connect2 into its place, so Connect1 stays filled whenever any
        /// link exists.
        /// </summary>
        public bool RemoveConnection(string trackSegmentId)
        {
            if (Connect1 == trackSegmentId)
            {
                Connect1 = Connect2;
                Connect2 = null;
                return true;
            }
            else if (Connect2 == trackSegmentId)
            {
                Connect2 = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the ID is not linked, and also when it is the only link.
        /// </summary>
        public string? GetOtherConnection(string trackSegmentId)
        {
            if (Connect1 == trackSegmentId)
                return Connect2;
            if (Connect2 == trackSegmentId)
                return Connect1;
            return null;
        }
    }
}
