using System.Collections.Generic;

namespace NorraTia.Shared.Models.Layout
{
    /// <summary>
    /// Track joins at rays on the rim rather than at fixed points, so the turntable exposes a
    /// single TURNTABLE_RAY type.
    /// </summary>
    public class LayoutTurntable : LayoutTrack
    {
        // XML Attributes
        public Point2D Center { get; set; }
        public float Radius { get; set; } = 40.0f;
        /// <summary>
        /// Holds a list index into RayTracks, so removing a ray can leave it pointing at another
        /// ray.
        /// </summary>
        public int CurrentPosition { get; set; }       // Which ray the bridge is aligned to
        public float BridgeAngle { get; set; }         // Current rotation angle

        // The Rays (the tracks around the turntable)
        public List<RayTrack> RayTracks { get; set; } = new List<RayTrack>();

        public override Point2D GetConnectionCoords(ConnectionType connectionType)
        {
            // Turntables don't have traditional connection points
            // They connect via rays
            return Center;
        }

        /// <summary>
        /// Angle 0 lies along +X at Radius from Center; with Radius 40 and 90°, the point is
        /// (Center.X, Center.Y + 40). An index out of range returns Center.
        /// </summary>
        public Point2D GetRayConnectionCoords(int rayIndex)
        {
            if (rayIndex < 0 || rayIndex >= RayTracks.Count)
            {
                return Center;
            }

            float angleRad = RayTracks[rayIndex].Angle * (float)System.Math.PI / 180.0f;
            return new Point2D(
                Center.X + Radius * (float)System.Math.Cos(angleRad),
                Center.Y + Radius * (float)System.Math.Sin(angleRad)
            );
        }

        public override IEnumerable<ConnectionType> GetConnectionTypes()
        {
            yield return ConnectionType.TURNTABLE_RAY;
        }

        /// <summary>
        /// Index is set to the current count, which keeps Index equal to the list position as long
        /// as rays are only appended here.
        /// </summary>
        public RayTrack AddRayTrack(float angle)
        {
            var ray = new RayTrack
            {
                Index = RayTracks.Count,
                Angle = angle
            };
            RayTracks.Add(ray);
            return ray;
        }

        public void RemoveRayTrack(int index)
        {
            if (index < 0 || index >= RayTracks.Count)
            {
                return;
            }

            RayTracks.RemoveAt(index);

            // Update indices
            for (int i = 0; i < RayTracks.Count; i++)
            {
                RayTracks[i].Index = i;
            }
        }

        // Align bridge to a specific ray (rotate to position)
        public void AlignToRay(int rayIndex)
        {
            if (rayIndex < 0 || rayIndex >= RayTracks.Count)
            {
                return;
            }

            CurrentPosition = rayIndex;
            BridgeAngle = RayTracks[rayIndex].Angle;
        }
    }

    public class RayTrack
    {
        public int Index { get; set; }          // Index of this ray (0, 1, 2, etc.)
        public float Angle { get; set; }        // Angle in degrees from center
        public string? ConnectName { get; set; } // Connected track segment ID

        public bool IsConnected => !string.IsNullOrEmpty(ConnectName);
    }
}
