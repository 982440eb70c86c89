using UnityEngine;

namespace BradaRo.Okey
{
    /// <summary>
    /// Where things stand on the table.
    ///
    /// Everything is viewed from one camera, hung over my side. Each player sits
    /// on his own side of the empty middle — I am the near one, the bots are to
    /// my right, opposite me and to my left — and every rack is built around that
    /// one camera.
    ///
    /// The camera looks down at 68°.
    ///
    /// Numbers are written for the wide landscape view this game is framed in
    /// (<see cref="DesignAspect"/>, about a 20:9 phone); <see cref="ApplyAspect"/>
    /// redoes the camera and my rack to match the aspect that is really on
    /// screen.
    /// </summary>
    public static class Okey3DLayout
    {
        /// <summary>One tile, standing on edge.</summary>
        public const float TileW = 1.0f, TileH = 1.375f, TileT = 0.3f;

        // --- racks ----------------------------------------------------------

        public const float RackLeanDegrees = 22f;
        public const float RackWallRise = 0.95f, RackEndThickness = 0.16f;
        public const float RackDepth = 1.82f;
        public const float RackSlotPitch = 1.06f;
        public const int   RackSlots = 15, RackRows = 2;
        public const float RackLength = 16.4f;
        public static readonly Vector2[] RackRowCorner = { new Vector2(0.44f, 0.12f), new Vector2(1.3f, 1.15f) };

        // --- the table ------------------------------------------------------

        public const float DesignAspect = 2.17f;
        public const float CameraFov = 36f; // vertical
        public const float CameraPitch = 68f;
        public static readonly Vector3 CameraPosition = new Vector3(0f, 35f, -14.5f);

        /// <summary>Where my rack's middle sits on the phone.</summary>
        public const float MyRackScreenWidth = 0.86f, MyRackScreenBottom = -0.95f;
        public static Vector3 MyRackPosition { get; private set; }

        /// <summary>Bots sit on the sides — east for the bot on my right, west
        /// for the one on my left — and the across bot on the far side.</summary>
        public const float SideSeatX = 21f, SideSeatZ = 1.0f, FarSeatZ = 11.8f;

        /// <summary>The cloth, seen top-down, with a thin rim.</summary>
        public const float FeltHalfWidth = 21.5f;
        public const float FeltNearZ = -16f, FeltFarZ = 12.2f;
        public const float RimWidth = 0.9f, RimHeight = 0.45f;

        // --- the middle of the table ---------------------------------------
        public const float TableTileScale = 1.9f, PileTileScale = 1.4f, RevealTileScale = 1.3f;
        /// <summary>Five tiles high</summary>
        public const int   PileStackHeight = 5;
        public static readonly Vector3 PileCenter    = new Vector3(0f, 0f, 2.0f),
                                       IndicatorSpot = new Vector3(0f, 0f, -1.2f),
                                       // Where a finished hand leaves the face-down tile that ended it,
                                       // beside the indicator.
                                       FinishSpot    = new Vector3(2.9f, 0f, -1.2f),
                                       // Where a winner's finished groups are laid out for everyone to see.
                                       RevealCenter  = new Vector3(0f, 0f, -4.4f);

        /// <summary>Thrown-out tiles pile here, one spot per seat.</summary>
        static readonly Vector3[] DiscardSpots = { new Vector3(17.7f, 0f, -3.3f), new Vector3(9.5f, 0f, 6.2f), new Vector3(-9.5f, 0f, 6.2f), new Vector3(-17.7f, 0f, -3.3f) };

        /// <summary>My rack is tipped by <see cref="MyRackTiltDegrees"/>; bot racks
        /// keep the pure lean.</summary>
        public const float MyRackTiltDegrees = 51f;

        public const float MeldTileScale = 1f;
        public const float MeldPitch = 1.04f;
        public const float MeldGap = 0.5f;

        public static readonly Vector3 IndicatorSpot101 = new Vector3(5.4f, 0f, 2.0f);

        /// <summary>The band where a seat lays its groups down.</summary>
        public struct MeldArea
        {
            public float XMin, XMax, ZFirst, ZStep;
            public int Rows;
        }

        /// <summary>
        /// Indexed by seat, in the same order as SeatPosition: me, right, across, left.
        /// </summary>
        static readonly MeldArea[] MeldAreas =
        {
            new MeldArea { XMin = -6.6f, XMax = 6.6f, ZFirst = -0.5f, ZStep = -1.5f, Rows = 4 },
            new MeldArea { XMin = 7.6f,  XMax = 16.9f, ZFirst = 3.6f,  ZStep = -1.5f, Rows = 5 },
            new MeldArea { XMin = -7.4f, XMax = 7.4f, ZFirst = 7.0f, ZStep = -1.5f, Rows = 3 },
            new MeldArea { XMin = -16.9f, XMax = -7.6f, ZFirst = 3.6f, ZStep = -1.5f, Rows = 5 },
        };

        public const int DiscardVisibleCount = 3;

        static Okey3DLayout()
        {
            // The layout is usable before any real aspect is applied; MyRackPosition and
            // CurrentFov start at the design values.
            ApplyAspect(DesignAspect);
        }

        public static Vector3 SeatPosition(int seat)
        {
            switch (seat)
            {
                // Seat 0 follows the aspect through ApplyAspect. The bot seats are fixed.
                case 0: return MyRackPosition;
                case 1: return new Vector3(SideSeatX, 0f, SideSeatZ);
                case 2: return new Vector3(0f, 0f, FarSeatZ);
                // Any seat other than 0, 1 or 2 is treated as the west seat.
                default: return new Vector3(-SideSeatX, 0f, SideSeatZ);
            }
        }

        /// <summary>The turn that faces a seat towards the middle.</summary>
        public static float SeatYaw(int seat)
        {
            switch (seat)
            {
                case 0: return 0f;
                case 1: return -90f;
                case 2: return 180f;
                default: return 90f;
            }
        }

        /// <summary>
        /// Only seat 0 gets the extra tilt so my tiles face the high camera. Bot racks lean only by
        /// RackLeanDegrees.
        /// </summary>
        public static Quaternion SeatRotation(int seat) =>
            Quaternion.Euler(seat == 0 ? MyRackTiltDegrees : 0f, SeatYaw(seat), 0f);

        /// <summary>The camera and my rack for the aspect on screen. A narrower
        /// screen widens the vertical field of view so the design width still
        /// fits; my rack is placed along the camera's forward and up axes.</summary>
        public static void ApplyAspect(float aspect)
        {
            float half = Mathf.Tan(CameraFov * 0.5f * Mathf.Deg2Rad);
            // Below the design aspect the view is widened so the design width still fits: shown =
            // half * 2.17 / aspect, so a 16:9 screen (1.78) gives about 1.22 times the design
            // half-height. Aspects under 0.5 are treated as 0.5, which keeps the division bounded.
            float shown = aspect < DesignAspect ? half * DesignAspect / Mathf.Max(0.5f, aspect) : half;
            CurrentFov = Mathf.Atan(shown) * 2f * Mathf.Rad2Deg;

            float rad = CameraPitch * Mathf.Deg2Rad;
            var toward = new Vector3(0f, -Mathf.Sin(rad), Mathf.Cos(rad));
            var up     = new Vector3(0f, Mathf.Cos(rad), Mathf.Sin(rad));
            // Distance along the view axis at which my rack, about 8.2 units across, fills
            // MyRackScreenWidth of the design width. It uses the unwidened half, so the rack keeps
            // the same distance on every aspect.
            float distance = 8.2f / (MyRackScreenWidth * half * DesignAspect);
            // Drops the rack below the view centre by MyRackScreenBottom of the shown half-height
            // at that distance, so it keeps hugging the bottom edge when the field of view widens.
            MyRackPosition = CameraPosition + toward * distance + up * (MyRackScreenBottom * distance * shown);
        }

        /// <summary>The vertical field of view for the aspect last applied.</summary>
        public static float CurrentFov { get; private set; }

        public static Quaternion CameraRotation => Quaternion.Euler(CameraPitch, 0f, 0f);

        /// <summary>Where a rack tile goes, in its own seat's frame.</summary>
        public static void RackLocalTilePose(int row, float slot, out Vector3 position, out Quaternion rotation)
        {
            float a = RackLeanDegrees * Mathf.Deg2Rad;
            var c = RackRowCorner[row];
            var toward = new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a));
            // Slot 7 is the middle of the 15 slots, so slots 0..14 run from -7 to +7 pitches
            // around the rack centre. A fractional slot lands between two tiles.
            float along = (slot - 7f) * RackSlotPitch;
            // Lifts the tile by half its height along the leaning wall, so its bottom edge rests
            // on the row's corner instead of its centre.
            position = new Vector3(along, c.y, c.x) + toward * (TileH * 0.5f);
            // Tips the tile back from flat by 90 minus the lean, so it lies against the 22° rack
            // wall.
            rotation = Quaternion.Euler(-(90f - RackLeanDegrees), 0f, 0f);
        }

        public static void RackTilePose(int seat, int row, float slot, out Vector3 position, out Quaternion rotation)
        {
            RackLocalTilePose(row, slot, out Vector3 local, out Quaternion localRot);
            Quaternion sr = SeatRotation(seat);
            position = SeatPosition(seat) + sr * local;
            rotation = sr * localRot;
        }

        public static Vector3 DiscardSpot(int seat) => DiscardSpots[seat];

        /// <summary>Where the pile's label goes: beside the pile (to the left when
        /// <paramref name="left"/> is set).</summary>
        public static Vector3 PileLabelSpot(int initialCount, bool left = false)
        {
            // The width uses the same stack count as PileTilePose, so the label clears the pile's
            // full starting width even after tiles are drawn. Adding PileStackHeight - 1 rounds
            // up: 48 tiles make 10 stacks.
            float width = Mathf.Max(1, (initialCount + PileStackHeight - 1) / PileStackHeight)
                          * 0.5f * TileW * PileTileScale * 1.1f;
            return PileCenter + new Vector3((width + 1.5f) * (left ? -1f : 1f), 0f, 0f);
        }

        public static MeldArea MeldAreaOf(int seat) => MeldAreas[seat];

        /// <summary>A thrown-out tile settles on the seat's discard spot. The slight
        /// slant is so the newest tile's value still reads.</summary>
        public static void DiscardTilePose(int seat, int level, int tile, out Vector3 position, out Quaternion rotation)
        {
            // This gives a fixed, repeatable slant per tile id between -8° and +8° in 1.6° steps,
            // so a pile looks scattered but never jumps between layouts. For example tile 3 gives
            // (111 % 11) - 5 = -4, so -6.4°.
            float yaw = ((tile * 37) % 11 - 5) * 1.6f;
            // Each discard level rises by one scaled tile thickness.
            position = DiscardSpots[seat] + new Vector3(0f, level * TileT * TableTileScale, 0f);
            rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>Where a pile tile sits: stacks of <see cref="PileStackHeight"/>
        /// in a row centred on the pile, face down.</summary>
        public static void PileTilePose(int index, int initialCount, out Vector3 position, out Quaternion rotation)
        {
            int stacks = Mathf.Max(1, (initialCount + PileStackHeight - 1) / PileStackHeight);
            int stack = index / PileStackHeight, level = index % PileStackHeight;
            float step = TileH * 1.12f;
            // Centres the row of stacks on PileCenter. With 10 stacks the first sits 4.5 steps
            // left of it.
            float sx = (stack - (stacks - 1) * 0.5f) * step;
            // level + 1 keeps the bottom tile above the felt.
            position = PileCenter + new Vector3(sx, (level + 1) * TileT * PileTileScale, 0f);
            rotation = Quaternion.Euler(0f, 0f, 180f);
        }

        public static Quaternion FaceUp => Quaternion.identity;
        public static Quaternion FaceDown => Quaternion.Euler(0f, 0f, 180f);
    }
}
