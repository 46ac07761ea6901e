/*
 * Models a turnout as a LayoutTrack with a center, rotation, branch lengths, diverging angle, up
 * to four connection IDs, a state, names and a block. GetConnectionCoords builds an unrotated
 * offset for the requested connection and turns it by Rotation around Center through RotatePoint.
 * The C and D offsets come from GetDivergingPoint and GetSecondDivergingPoint, which choose a side
 * by Type. IsConnected and SetConnection map TURNOUT_A to TURNOUT_D onto ConnectA to ConnectD, and
 * the ...Name and Length... properties alias those same values, so writing one changes both.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Shared.Models.Layout
{
    public class LayoutTurnout : LayoutTrack
    {
        // XML Attributes
        public TurnoutType Type { get; set; }
        /// <summary>
        /// Every connection point is an offset from this center, so moving it moves all of them
        /// together.
        /// </summary>
        public Point2D Center { get; set; }
        /// <summary>
        /// Held in degrees and converted to radians once per GetConnectionCoords call.
        /// </summary>
        public float Rotation { get; set; }                    // Degrees
        /// <summary>
        /// Used for both A and B: A sits at -BLength and B at +BLength along the turnout axis, so
        /// the throat-to-straight span is 2 × BLength.
        /// </summary>
        public float BLength { get; set; } = 50.0f;            // Length of B track
        /// <summary>
        /// Distance from Center to C, and to D where D exists, measured along the diverging line.
        /// </summary>
        public float CLength { get; set; } = 50.0f;            // Length of C track
        public int ContinuingSense { get; set; } = 2;
        /// <summary>
        /// Used by both diverging points. At 22.5° the unrotated unit offset is about (0.924,
        /// ±0.383).
        /// </summary>
        public float DivergingAngle { get; set; } = 22.5f;      // Diverging angle in degrees

        // Connection IDs (point to track segments)
        public string? ConnectA { get; set; }
        /// <summary>
        /// Alias pair: ConnectAName reads and writes ConnectA itself, so both names always hold the
        /// same value. The B, C and D pairs work the same way.
        /// </summary>
        public string? ConnectAName
        {
            get { return ConnectA; }
            set { ConnectA = value; }
        }
        public string? ConnectB { get; set; }
        public string? ConnectBName
        {
            get { return ConnectB; }
            set { ConnectB = value; }
        }
        public string? ConnectC { get; set; }
        public string? ConnectCName
        {
            get { return ConnectC; }
            set { ConnectC = value; }
        }
        public string? ConnectD { get; set; }      // For wyes/doubles only
        public string? ConnectDName
        {
            get { return ConnectD; }
            set { ConnectD = value; }
        }

        /// <summary>
        /// LengthB and LengthC read and write BLength and CLength directly.
        /// </summary>
        public float LengthB
        {
            get { return BLength; }
            set { BLength = value; }
        }
        public float LengthC
        {
            get { return CLength; }
            set { CLength = value; }
        }

        // Turnout state
        public TurnoutState State { get; set; }

        // Name fields
        public string? TurnoutName { get; set; }
        public string? SecondTurnoutName { get; set; }

        // Block assignment
        public string? TurnoutBlockId { get; set; }

        /// <summary>
        /// Example with Center (100,100), Rotation 90 and BLength 50: cos ≈ 0 and sin = 1, so A =
        /// (100,50) and B = (100,150). Float rounding can leave tiny nonzero cos terms.
        /// </summary>
        public override Point2D GetConnectionCoords(ConnectionType connectionType)
        {
            // Convert rotation to radians
            float radians = Rotation * (float)Math.PI / 180.0f;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);

            // Base points (unrotated)
            // A = entry/throat
            // B = straight through
            // C = diverging
            // D = second diverging (wyes, doubles)

            switch (connectionType)
            {
                case ConnectionType.TURNOUT_A:  // Entry point
                    return RotatePoint(-BLength, 0, cos, sin);

                case ConnectionType.TURNOUT_B:  // Straight through
                    return RotatePoint(BLength, 0, cos, sin);

                case ConnectionType.TURNOUT_C:  // Diverging
                    // Calculate based on turnout type
                    return GetDivergingPoint(cos, sin);

                case ConnectionType.TURNOUT_D:  // Second diverging
                    return GetSecondDivergingPoint(cos, sin);

                // NONE and any non-turnout connection type resolve to the center.
                default:
                    return Center;
            }
        }

        /// <summary>
        /// Applies the rotation matrix [cos −sin; sin cos] to (x,y) and then adds Center. The
        /// caller passes cos and sin in so they are computed only once.
        /// </summary>
        private Point2D RotatePoint(float x, float y, float cos, float sin)
        {
            return new Point2D(
                Center.X + x * cos - y * sin,
                Center.Y + x * sin + y * cos
            );
        }

        /// <summary>
        /// Example with CLength 50 and DivergingAngle 22.5: RH_TURNOUT gives the unrotated offset
        /// (46.19, −19.13), LH_TURNOUT gives (46.19, 19.13), and the result is then rotated like A
        /// and B.
        /// </summary>
        private Point2D GetDivergingPoint(float cos, float sin)
        {
            // Diverging angle in radians
            float angleRad = DivergingAngle * (float)Math.PI / 180.0f;
            float divCos = (float)Math.Cos(angleRad);
            float divSin = (float)Math.Sin(angleRad);

            float divX, divY;

            // Calculate diverging point based on turnout type
            if (Type == TurnoutType.RH_TURNOUT || Type == TurnoutType.RH_XOVER)
            {
                divX = CLength * divCos;
                divY = -CLength * divSin;  // Diverges right
            }
            else if (Type == TurnoutType.LH_TURNOUT || Type == TurnoutType.LH_XOVER)
            {
                divX = CLength * divCos;
                divY = CLength * divSin;   // Diverges left
            }
            else if (Type == TurnoutType.WYE_TURNOUT)
            {
                divX = CLength * divCos;
                divY = -CLength * divSin;  // First diverging branch
            }
            else
            {
                // Default - straight
                divX = CLength;
                divY = 0;
            }

            return RotatePoint(divX, divY, cos, sin);
        }

        /// <summary>
        /// Always uses the +sin side. For a wye, D mirrors C (C has −sin). For DOUBLE_XOVER and
        /// DOUBLE_SLIP, C is straight and D is the only angled point.
        /// </summary>
        private Point2D GetSecondDivergingPoint(float cos, float sin)
        {
            if (Type != TurnoutType.WYE_TURNOUT && Type != TurnoutType.DOUBLE_XOVER && Type != TurnoutType.DOUBLE_SLIP)
            {
                return Center;  // No D for other types
            }

            // D is the second diverging connection
            float angleRad = DivergingAngle * (float)Math.PI / 180.0f;
            float divCos = (float)Math.Cos(angleRad);
            float divSin = (float)Math.Sin(angleRad);

            float divX = CLength * divCos;
            float divY = CLength * divSin;   // Second diverging branch (other side)

            return RotatePoint(divX, divY, cos, sin);
        }

        /// <summary>
        /// TURNOUT_D is yielded for the same three types that GetSecondDivergingPoint handles, so
        /// SINGLE_SLIP and crossovers list only A, B and C.
        /// </summary>
        public override IEnumerable<ConnectionType> GetConnectionTypes()
        {
            yield return ConnectionType.TURNOUT_A;
            yield return ConnectionType.TURNOUT_B;
            yield return ConnectionType.TURNOUT_C;

            if (Type == TurnoutType.DOUBLE_XOVER || Type == TurnoutType.WYE_TURNOUT || Type == TurnoutType.DOUBLE_SLIP)
            {
                yield return ConnectionType.TURNOUT_D;
            }
        }

        /// <summary>
        /// A null or empty ID counts as not connected, and non-turnout connection types always
        /// return false. Type is not checked, so a plain turnout with ConnectD set still reports D
        /// as connected.
        /// </summary>
        public bool IsConnected(ConnectionType connectionType)
        {
            return connectionType switch
            {
                ConnectionType.TURNOUT_A => !string.IsNullOrEmpty(ConnectA),
                ConnectionType.TURNOUT_B => !string.IsNullOrEmpty(ConnectB),
                ConnectionType.TURNOUT_C => !string.IsNullOrEmpty(ConnectC),
                ConnectionType.TURNOUT_D => !string.IsNullOrEmpty(ConnectD),
                _ => false
            };
        }

        /// <summary>
        /// Other connection types are ignored without error. Passing an empty string acts as a
        /// disconnect, since IsConnected treats empty as unconnected.
        /// </summary>
        public void SetConnection(ConnectionType connectionType, string trackSegmentId)
        {
            switch (connectionType)
            {
                case ConnectionType.TURNOUT_A:
                    ConnectA = trackSegmentId;
                    break;
                case ConnectionType.TURNOUT_B:
                    ConnectB = trackSegmentId;
                    break;
                case ConnectionType.TURNOUT_C:
                    ConnectC = trackSegmentId;
                    break;
                case ConnectionType.TURNOUT_D:
                    ConnectD = trackSegmentId;
                    break;
            }
        }
    }
}
