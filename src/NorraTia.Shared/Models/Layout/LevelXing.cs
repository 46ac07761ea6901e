/*
 * Models a level crossing as two tracks crossing at a shared Center. The A–C track lies along the
 * x axis and is never rotated, and the B–D track is laid at AngleBD. Connection IDs and block IDs
 * each have alias properties over the same values. GetConnectionCoords computes each endpoint from
 * the half-lengths, and IsConnected and SetConnection map LEVEL_XING_A to LEVEL_XING_D onto
 * ConnectA to ConnectD.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Shared.Models.Layout
{
    public class LevelXing : LayoutTrack
    {
        // XML Attributes
        public Point2D Center { get; set; }
        /// <summary>
        /// Half-span: A and C each sit LengthAC from Center, so the track is 2 × LengthAC long.
        /// LengthBD works the same way for B and D.
        /// </summary>
        public float LengthAC { get; set; } = 30.0f;      // Length of A-C track
        public float LengthBD { get; set; } = 30.0f;      // Length of B-D track
        /// <summary>
        /// Degrees measured from the x axis. Because A–C is fixed along that axis, this is also the
        /// angle between the two tracks.
        /// </summary>
        public float AngleBD { get; set; } = 90.0f;       // Angle between the two tracks

        // Connection IDs (A and C are on same track, B and D on other)
        public string? ConnectA { get; set; }
        /// <summary>
        /// Alias: reads and writes ConnectA, so both names always hold one value. The same applies
        /// to B, C and D.
        /// </summary>
        public string? ConnectAName {
            get { return ConnectA; }
            set { ConnectA = value; }
        }
        public string? ConnectB { get; set; }
        public string? ConnectBName {
            get { return ConnectB; }
            set { ConnectB = value; }
        }
        public string? ConnectC { get; set; }
        public string? ConnectCName {
            get { return ConnectC; }
            set { ConnectC = value; }
        }
        public string? ConnectD { get; set; }
        public string? ConnectDName {
            get { return ConnectD; }
            set { ConnectD = value; }
        }

        // Block assignments
        public string? BlockAC { get; set; }
        /// <summary>
        /// BlockIdAC and BlockIdBD alias BlockAC and BlockBD.
        /// </summary>
        public string? BlockIdAC {
            get { return BlockAC; }
            set { BlockAC = value; }
        }
        public string? BlockBD { get; set; }
        public string? BlockIdBD
        {
            get { return BlockBD; }
            set { BlockBD = value; }
        }

        /// <summary>
        /// Example with Center (0,0), both lengths 30 and AngleBD 90: A = (−30,0), C = (30,0), B ≈
        /// (0,−30), D ≈ (0,30). No overall rotation is applied, unlike a turnout.
        /// </summary>
        public override Point2D GetConnectionCoords(ConnectionType connectionType)
        {
            // A and C are on one track (same angle)
            // B and D are on other track (different angle)

            float radians = AngleBD * (float)Math.PI / 180.0f;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);

            return connectionType switch
            {
                ConnectionType.LEVEL_XING_A => new Point2D(Center.X - LengthAC, Center.Y),
                ConnectionType.LEVEL_XING_B => new Point2D(Center.X - LengthBD * cos, Center.Y - LengthBD * sin),
                ConnectionType.LEVEL_XING_C => new Point2D(Center.X + LengthAC, Center.Y),
                ConnectionType.LEVEL_XING_D => new Point2D(Center.X + LengthBD * cos, Center.Y + LengthBD * sin),
                _ => Center
            };
        }

        /// <summary>
        /// Always yields all four points, whether or not they are connected.
        /// </summary>
        public override IEnumerable<ConnectionType> GetConnectionTypes()
        {
            yield return ConnectionType.LEVEL_XING_A;
            yield return ConnectionType.LEVEL_XING_B;
            yield return ConnectionType.LEVEL_XING_C;
            yield return ConnectionType.LEVEL_XING_D;
        }

        /// <summary>
        /// A null or empty ID counts as unconnected. Non-crossing types return false.
        /// </summary>
        public bool IsConnected(ConnectionType connectionType)
        {
            return connectionType switch
            {
                ConnectionType.LEVEL_XING_A => !string.IsNullOrEmpty(ConnectA),
                ConnectionType.LEVEL_XING_B => !string.IsNullOrEmpty(ConnectB),
                ConnectionType.LEVEL_XING_C => !string.IsNullOrEmpty(ConnectC),
                ConnectionType.LEVEL_XING_D => !string.IsNullOrEmpty(ConnectD),
                _ => false
            };
        }

        /// <summary>
        /// Connection types other than the four crossing points are ignored without error.
        /// </summary>
        public void SetConnection(ConnectionType connectionType, string trackSegmentId)
        {
            switch (connectionType)
            {
                case ConnectionType.LEVEL_XING_A:
                    ConnectA = trackSegmentId;
                    break;
                case ConnectionType.LEVEL_XING_B:
                    ConnectB = trackSegmentId;
                    break;
                case ConnectionType.LEVEL_XING_C:
                    ConnectC = trackSegmentId;
                    break;
                case ConnectionType.LEVEL_XING_D:
                    ConnectD = trackSegmentId;
                    break;
            }
        }
    }
}
