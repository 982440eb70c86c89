/*
 * Mirrors the King card game's 2D UI as 3D cards lying on a table seen by a perspective camera.
 * Each LateUpdate it finds the UI layout, hides the 2D card images, and turns each into a screen
 * position, angle and pixel width, which it projects onto horizontal planes at set heights above
 * the table. Persistent 3D cards, keyed by face (or by image for backs), glide, fly along lifted
 * arcs or snap to those destinations. Opponents' hidden hands are drawn as fans of backs: their
 * played cards launch from the fan ends, and won tricks land there, as recorded from the
 * controller's completed trick. The cloth, back and edge materials and a brand mark on the felt
 * are set up once in Start from the current look.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

namespace BradaRo.King
{
    /// <summary>
    /// Order 500 puts this LateUpdate after those of scripts with lower execution order, such as
    /// ones left at the default 0, so the UI layout it reads is the one they left this frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class King3DView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here, so destroying an
        /// older view does not clear a newer one.
        /// </summary>
        public static King3DView Instance { get; private set; }

        /// <summary>
        /// Card height per unit of width; multiplied by a card width to get the half-height offsets
        /// that place the fans beside their panels.
        /// </summary>
        public const float CardAspect = 1.5109781f;
        /// <summary>
        /// Thickness per unit of card width; ApplyPose scales it by the current width and by flip
        /// to raise a turned card.
        /// </summary>
        public const float CardThickness = 0.014f;

        [SerializeField] Camera viewCamera;
        [SerializeField] KingGameController controller;
        [SerializeField] Mesh cardMesh;
        [SerializeField] Material faceMaterial;
        [SerializeField] Material backMaterial;
        [SerializeField] Material edgeMaterial;
        [SerializeField] Material glowMaterial;
        /// <summary>
        /// World height of the table plane; every card, fan, glow and brand height is an offset
        /// above it.
        /// </summary>
        [SerializeField] float tableHeight;
        /// <summary>
        /// Extra height of the local hand above the table, so held cards sit over the played and
        /// collected ones.
        /// </summary>
        [SerializeField] float handHeight = 0.26f;
        [SerializeField] float fanHeight = 0.2f;
        /// <summary>
        /// Peak upward arc of a flight in world units; a collection into a penalty pile uses 0.55
        /// of it and an exit to a winner's pile uses 0.5.
        /// </summary>
        [SerializeField] float flightLift = 1.1f;
        [SerializeField] float flightSeconds = 0.34f;
        [SerializeField] float collectSeconds = 0.45f;
        /// <summary>
        /// Rate constant of the exponential glide in UpdateVisuals; a higher value closes the gap
        /// to the target faster.
        /// </summary>
        [SerializeField] float glideSpeed = 14f;

        /// <summary>
        /// Fan measurements are in canvas reference pixels and are multiplied by ContentScale
        /// before use as screen pixels.
        /// </summary>
        const float FanCardWidth = 78f;
        const float FanSpacing = 30f;
        /// <summary>
        /// Degrees between neighbouring cards of an opponent fan.
        /// </summary>
        const float FanStepDegrees = 1.6f;
        const float FanGap = 24f;
        const float TopFanGap = 10f;
        public const float TopFanHalfWidth = 219f;
        /// <summary>
        /// Brand mark height as a fraction of the camera's pixel height.
        /// </summary>
        const float BrandScreenHeight = 0.4f;
        // Held cards stay close together; action comes from a gentle fan, not a
        // wrist-breaking spread.
        const float HandStepDegrees = 2.5f;
        /// <summary>
        /// Reference-pixel lift of the middle held card in ApplyHandFan; the outer cards drop from
        /// it along the arc.
        /// </summary>
        const float HandRaise = 30f;

        /// <summary>
        /// Indexed by relative seat (0 bottom, 1 right, 2 top, 3 left); SlotNames, PenaltyNames,
        /// SeatYaw, fans and playerPanels share this index order.
        /// </summary>
        static readonly string[] PanelNames = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
        static readonly string[] SlotNames = { "BottomCard", "RightCard", "TopCard", "LeftCard" };
        static readonly string[] PenaltyNames =
        {
            "PenaltyBottom", "PenaltyRight", "PenaltyTop", "PenaltyLeft"
        };
        /// <summary>
        /// Yaw in degrees that turns a card towards its seat; added to slot cards and used as each
        /// fan's base angle.
        /// </summary>
        static readonly float[] SeatYaw = { 0f, -90f, 180f, 90f };

        Transform cardRoot;
        Transform glow;
        RectTransform contentRect;
        RectTransform tableRect;
        RectTransform bottomSlotRect;
        /// <summary>
        /// Incremented each time a card enters a trick slot; RestHeight stacks slot cards by the
        /// serial taken at entry.
        /// </summary>
        int slotSerialCounter;
        enum Role { Hand, Slot, Penalty }

        /// <summary>
        /// Where the 3D twin of one UI card should rest this frame; CollectTargets rebuilds the
        /// whole set from scratch every frame.
        /// </summary>
        struct Target
        {
            public Role role;
            public int seat;    // relative: 0 bottom, 1 right, 2 top, 3 left
            public int face;    // suit * 16 + rank, or -1 for a card back
            public Vector2 screen;
            public float angle;
            /// <summary>
            /// Card width in screen pixels, converted to world units at the card's rest height.
            /// </summary>
            public float widthPx;
            /// <summary>
            /// Sibling index of the UI image; hand and penalty cards are raised by it so later
            /// siblings draw over earlier ones.
            /// </summary>
            public int order;
            public bool faceDown;
        }

        /// <summary>
        /// Persistent state of one 3D card, kept across frames under the same key as its target.
        /// </summary>
        sealed class Visual
        {
            public long key;
            public int face;
            public Transform transform;
            public Role role;
            public int seat;
            /// <summary>
            /// Cleared at the start of UpdateVisuals and set again while a target still exists; an
            /// unseen card is sent to a pile or destroyed.
            /// </summary>
            public bool seen;
            /// <summary>
            /// True while the card flies to a trick winner's pile after leaving the table; it is
            /// destroyed when that tween ends unless a target claims it first.
            /// </summary>
            public bool exiting;
            /// <summary>
            /// Stays -1 until the card first enters a slot, then holds the counter value taken at
            /// that entry.
            /// </summary>
            public int slotSerial;
            // Current pose.
            public Vector3 position;
            public float yaw;
            public float width;
            /// <summary>
            /// 0 is face up, 1 face down; values between are mid-turn.
            /// </summary>
            public float flip;
            // Interpolation towards a destination.
            public bool tweening;
            public float tweenStart;
            public float tweenDuration;
            public float tweenLift;
            public Vector3 fromPosition;
            public Vector3 toPosition;
            public float fromYaw;
            public float toYaw;
            public float fromWidth;
            public float toWidth;
            public float fromFlip;
            public float toFlip;
        }

        /// <summary>
        /// An opponent's hand of card backs. Its end pose is the last card's, or the fan root's
        /// when the fan is empty.
        /// </summary>
        sealed class Fan
        {
            public Vector3 endPosition;
            public float endYaw;
            public float endWidth;
            /// <summary>
            /// False when the panel or table is not found, so flights and piles fall back rather
            /// than use a stale pose.
            /// </summary>
            public bool hasPose;
            public readonly List<Transform> cards = new List<Transform>();
        }

        /// <summary>
        /// Reused each frame so GetComponentsInChildren does not allocate a new list.
        /// </summary>
        readonly List<Image> imageBuffer = new List<Image>();
        readonly Dictionary<long, Target> targets = new Dictionary<long, Target>();
        readonly Dictionary<long, Visual> visuals = new Dictionary<long, Visual>();
        readonly List<long> removeBuffer = new List<long>();
        readonly Dictionary<int, Material> faceMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Card face to the relative seat that won the trick holding it, kept for the whole deal.
        /// </summary>
        readonly Dictionary<int, int> trickWinners = new Dictionary<int, int>();
        /// <summary>
        /// Indexed by relative seat; UpdateFans fills only 1 to 3, so fans[0] never has a pose and
        /// the bottom seat's pile is worked out from its panel instead.
        /// </summary>
        readonly Fan[] fans = { new Fan(), new Fan(), new Fan(), new Fan() };
        readonly RectTransform[] playerPanels = new RectTransform[4];
        /// <summary>
        /// Starts at -1 so the first state seen always clears the winners.
        /// </summary>
        int winnersDealNumber = -1;
        /// <summary>
        /// Runtime copies made by ApplyLook; OnDestroy destroys them.
        /// </summary>
        Material lookBack;
        Material lookEdge;
        /// <summary>
        /// Default cloth colour; ApplyLook replaces it before CreateBrandMark tints the mark from
        /// it.
        /// </summary>
        Color clothColor = new Color32(0x26, 0x03, 0x10, 0xFF);
        Transform brandMark;
        /// <summary>
        /// Placement last applied; PlaceBrandMark compares against these to skip frames where
        /// nothing changed.
        /// </summary>
        Vector2 brandScreen;
        float brandPixels;

        /// <summary>
        /// The card root is made before Start, so every 3D card is parented under this view.
        /// </summary>
        void Awake()
        {
            Instance = this;
            cardRoot = new GameObject("King3D Cards").transform;
            cardRoot.SetParent(transform, false);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Non-persistent materials, so they need freeing by hand.
            foreach (Material material in faceMaterials.Values)
            {
                if (material != null) Destroy(material);
            }
            // These copies replaced the serialized back and edge materials in ApplyLook, so this
            // view owns them.
            if (lookBack != null) Destroy(lookBack);
            if (lookEdge != null) Destroy(lookEdge);
        }

        void Start()
        {
            // Falls back to a scene search when the inspector field is left empty.
            if (controller == null) controller = FindAnyObjectByType<KingGameController>();
            if (controller == null || viewCamera == null)
            {
                // Disabling stops LateUpdate, which needs both the controller and the camera.
                enabled = false;
                return;
            }
            contentRect = controller.transform as RectTransform;

            HideFlatSurfaces();
            // Must run before CreateBrandMark, which takes its tint from the clothColor set here.
            ApplyLook();
            CreateBrandMark();

            // URP camera dithering breaks up colour banding in smooth gradients.
            viewCamera.GetUniversalAdditionalCameraData().dithering = true;
        }

        void ApplyLook()
        {
            GameLooks.KingLook look = GameLooks.CurrentKing;
            clothColor = look.cloth;

            // The table cloth is scene geometry, so the look's texture or colour
            // is applied to its material here.
            GameObject board = GameObject.Find("Table Cloth");
            if (board != null && board.TryGetComponent<MeshRenderer>(out MeshRenderer boardRenderer))
            {
                // Reading .material gives this renderer its own copy, so the shared cloth material
                // asset is left unedited.
                Material cloth = boardRenderer.material;
                Texture2D surface = string.IsNullOrEmpty(look.tableTexture)
                    ? null : Resources.Load<Texture2D>(look.tableTexture);
                if (surface != null)
                {
                    cloth.SetTexture("_BaseMap", surface);
                    // A white base colour leaves the texture untinted.
                    cloth.SetColor("_BaseColor", Color.white);
                }
                else
                {
                    cloth.SetColor("_BaseColor", clothColor);
                }
            }

            // No folder means the classic cards - leave the card materials untouched.
            if (string.IsNullOrEmpty(look.folder)) return;

            Sprite back = KingCardVisuals.GetBack();
            if (back != null && backMaterial != null)
            {
                // The copy is assigned over backMaterial, so every card created afterwards, fan
                // backs included, uses the look's back. This only happens when the back sprite
                // exists.
                lookBack = new Material(backMaterial) { name = "King3D Back (look)" };
                lookBack.mainTexture = back.texture;
                backMaterial = lookBack;
            }
            if (edgeMaterial != null)
            {
                // Same swap for the edge material, recoloured to the look's card edge.
                lookEdge = new Material(edgeMaterial) { name = "King3D Edge (look)" };
                lookEdge.SetColor("_BaseColor", look.cardEdge);
                edgeMaterial = lookEdge;
            }
        }

        // The brand artwork, tinted a darker shade of the table-cloth colour,
        // flat on the felt. Built once and only repositioned when the table moves.
        void CreateBrandMark()
        {
            Material material = Resources.Load<Material>("Brand/King3D_Brand");
            if (material == null) return;

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Brand Mark";
            // The primitive quad's collider is removed so the mark takes no physics hits.
            if (go.TryGetComponent<Collider>(out var col)) Destroy(col);
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            // Lying flat on the table, its writing read from above.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Reading .material after setting sharedMaterial gives this renderer its own copy, so
            // the tint (each cloth channel times 0.26) leaves the loaded asset untouched.
            renderer.material.SetColor("_BaseColor",
                new Color(clothColor.r * 0.26f, clothColor.g * 0.26f, clothColor.b * 0.26f, 1f));
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Kept hidden until PlaceBrandMark first finds the table rect.
            go.SetActive(false);
            brandMark = go.transform;
        }

        // Laid over the table's centre, sized to a fixed share of the screen
        // height; left alone while neither its place nor its size has changed.
        void PlaceBrandMark()
        {
            if (brandMark == null || tableRect == null) return;

            // Just above the table plane, so the mark does not fight the cloth for depth.
            float y = tableHeight + 0.0005f;
            Vector2 center = ScreenCenter(tableRect);
            float pixels = viewCamera.pixelHeight * BrandScreenHeight;
            // A move with squared distance below 0.25 (under half a pixel) and a size change under
            // half a pixel are both ignored.
            if (brandMark.gameObject.activeSelf
                && (center - brandScreen).sqrMagnitude < 0.25f
                && Mathf.Abs(pixels - brandPixels) < 0.5f)
            {
                return;
            }
            brandScreen = center;
            brandPixels = pixels;

            // Screen pixels to world units at the mark's height; for example, a 1080 px camera
            // wants 432 px, and at 200 px per unit that gives a 2.16-unit quad.
            float size = pixels / PixelsPerWorld(y);
            brandMark.position = ScreenToPlane(center, y);
            brandMark.localScale = new Vector3(size, size, 1f);
            brandMark.gameObject.SetActive(true);
        }

        void HideFlatSurfaces()
        {
            // The backdrop, content, table and hand images are emptied so the 3D scene shows
            // through; their RectTransforms stay in place for layout reads.
            Transform background = controller.transform.root.Find("Background");
            if (background != null && background.TryGetComponent<Image>(out Image backdrop))
                backdrop.enabled = false;
            MakeClear(controller.GetComponent<Image>());
            Transform table = controller.transform.Find("CardTable");
            if (table != null) MakeClear(table.GetComponent<Image>());
            Transform hand = controller.transform.Find("LocalHand");
            if (hand != null) MakeClear(hand.GetComponent<Image>());
        }

        /// <summary>
        /// Hides an image without disabling it: no sprite, fully transparent, no raycasts and no
        /// outline.
        /// </summary>
        static void MakeClear(Image image)
        {
            if (image == null) return;
            image.sprite = null;
            image.color = Color.clear;
            image.raycastTarget = false;
            if (image.TryGetComponent<Outline>(out var outline)) outline.enabled = false;
        }

        // A curved row of held cards: the middle sits upright and each card to
        // the right tilts a little further. Shared by the top and bottom hands.
        public static void ApplyHandFan(RectTransform card, int index, int count, float spacing)
        {
            // Offset from the middle in steps; for example, with 5 cards, index 4 gives (4 - 2) *
            // 2.5 = 5 degrees.
            float degrees = (index - (count - 1) * 0.5f) * HandStepDegrees;
            float radians = degrees * Mathf.Deg2Rad;
            // Positive rotation is anticlockwise, so the rightmost card leans
            // right; rotating about the base puts the top edge on an arc.
            float radius = spacing / (HandStepDegrees * Mathf.Deg2Rad);
            card.anchoredPosition = new Vector2(
                radius * Mathf.Sin(radians),
                HandRaise - radius * (1f - Mathf.Cos(radians)));
            card.localRotation = Quaternion.Euler(0f, 0f, -degrees);
        }

        /// <summary>
        /// Order matters: layout objects are found first, then trick winners and fan poses are
        /// refreshed before UpdateVisuals, which launches opponents' cards from fan ends and sends
        /// leaving cards to winners' piles. The glow runs last because it reads the lead card's
        /// updated pose.
        /// </summary>
        void LateUpdate()
        {
            if (controller == null) return;

            CacheLayoutObjects();
            PlaceBrandMark();
            TrackTrickWinners();
            UpdateFans();
            CollectTargets();
            UpdateVisuals();
            UpdateGlow();
        }

        /// <summary>
        /// Looks things up by name lazily and retries each frame until found; Unity's null check
        /// also makes a destroyed reference be looked up again.
        /// </summary>
        void CacheLayoutObjects()
        {
            Transform root = controller.transform;
            if (tableRect == null) tableRect = root.Find("CardTable") as RectTransform;
            if (bottomSlotRect == null && tableRect != null)
                bottomSlotRect = tableRect.Find("BottomCard") as RectTransform;
            for (int relative = 0; relative < 4; relative++)
            {
                if (playerPanels[relative] == null)
                    playerPanels[relative] = root.Find(PanelNames[relative]) as RectTransform;
            }
        }

        /// <summary>
        /// Rank stays below 16, so faces are unique and decode as face / 16 and face % 16; for
        /// example, suit 2, rank 12 gives 44.
        /// </summary>
        static int FaceOf(int suit, int rank)
        {
            return suit * 16 + rank;
        }

        /// <summary>
        /// Rotates seats so the local player is 0; for example, with mySeat 2, absolute seat 1
        /// gives (1 - 2 + 4) % 4 = 3, the left seat. The +4 keeps the C# remainder non-negative.
        /// </summary>
        int RelativeSeat(int absoluteSeat)
        {
            KingInitialStateDto state = controller.LatestState;
            int mySeat = state != null ? state.playerSeat : 0;
            return (absoluteSeat - mySeat + 4) % 4;
        }

        // Records which seat won each card of the completed trick so the
        // collection flight knows where to go.
        void TrackTrickWinners()
        {
            KingInitialStateDto state = controller.LatestState;
            if (state == null) return;
            // A new deal starts a fresh map; entries from earlier tricks of the same deal are
            // kept.
            if (state.dealNumber != winnersDealNumber)
            {
                winnersDealNumber = state.dealNumber;
                trickWinners.Clear();
            }
            // Only a full four-card trick records winners.
            if (state.completedTrick == null || state.completedTrick.Length != 4) return;
            int won = RelativeSeat(state.completedTrickWinnerSeat);
            foreach (KingTableCardDto card in state.completedTrick)
                trickWinners[FaceOf(card.suit, card.rank)] = won;
        }

        /// <summary>
        /// Intersects the camera ray through the screen point with the horizontal plane at height
        /// y; a nearly horizontal ray gives t 0, which is the camera origin.
        /// </summary>
        Vector3 ScreenToPlane(Vector2 screen, float y)
        {
            Ray ray = viewCamera.ScreenPointToRay(screen);
            float t = Mathf.Abs(ray.direction.y) < 0.00001f ? 0f : (y - ray.origin.y) / ray.direction.y;
            return ray.origin + ray.direction * t;
        }

        /// <summary>
        /// A perspective camera shows 2 * d * tan(fov / 2) world units vertically at distance d.
        /// For example, 1080 px, d 5 and fov 60 give about 187 px per unit.
        /// </summary>
        float PixelsPerWorld(float y)
        {
            // Measured from wherever the camera actually is: its own height and
            // angle are inspector-tunable and must not be assumed here.
            float distance = Mathf.Max(0.01f, viewCamera.transform.position.y - y);
            return viewCamera.pixelHeight /
                   (2f * distance * Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad));
        }

        /// <summary>
        /// Canvas scale from reference pixels to screen pixels; 1 when no content rect is found.
        /// </summary>
        float ContentScale => contentRect != null ? contentRect.lossyScale.x : 1f;

        /// <summary>
        /// The rect's centre in world space, which the callers use as a screen pixel position.
        /// </summary>
        static Vector2 ScreenCenter(RectTransform rect) =>
            rect.TransformPoint(rect.rect.center);

        void UpdateFans()
        {
            KingInitialStateDto state = controller.LatestState;
            bool show = state != null && state.hand != null && !state.isComplete && !state.isCancelled
                        && tableRect != null;
            int bottomCount = 0;
            if (show)
            {
                bottomCount = state.hand.Length;
                // The local player's card in the current trick still counts, so bottomCount is the
                // hand size at the trick's start.
                if (SeatInCurrentTrick(state, state.playerSeat)) bottomCount++;
            }

            float scale = ContentScale;
            float cardWidth = FanCardWidth * scale;
            float spacing = FanSpacing * scale;

            for (int relative = 1; relative < 4; relative++)
            {
                Fan fan = fans[relative];
                RectTransform panel = playerPanels[relative];
                int want = 0;
                if (show && panel != null)
                {
                    int absoluteSeat = (state.playerSeat + relative) % 4;
                    // Opponents are assumed to hold what the local player held at the trick's
                    // start, minus one if they have already played; for example, 8 held plus 1
                    // played gives 9, so a seat that has played shows 8.
                    want = Mathf.Clamp(bottomCount - (SeatInCurrentTrick(state, absoluteSeat) ? 1 : 0), 0, 13);
                }

                // Surplus cards are destroyed from the end and missing ones are added as backs
                // (face -1), so existing fan objects are reused.
                while (fan.cards.Count > want)
                {
                    Transform gone = fan.cards[fan.cards.Count - 1];
                    fan.cards.RemoveAt(fan.cards.Count - 1);
                    Destroy(gone.gameObject);
                }
                while (fan.cards.Count < want)
                    fan.cards.Add(CreateCardObject("Fan " + PanelNames[relative], -1).transform);

                if (panel == null || tableRect == null) { fan.hasPose = false; continue; }

                Vector2 panelCenter = ScreenCenter(panel);
                float panelHalf = panel.rect.width * 0.5f * scale;
                Vector2 tableCenter = ScreenCenter(tableRect);
                Vector2 fanRoot;
                if (relative == 2)
                {
                    // Top fan: centred above the panel by half the panel height, the gap and half
                    // a card height.
                    fanRoot = new Vector2(panelCenter.x, panelCenter.y + panel.rect.height * 0.5f * scale + TopFanGap * scale + cardWidth * CardAspect * 0.5f);
                }
                else
                {
                    // Side fans sit beside the panel, to the right for seat 1 and to the left for
                    // seat 3, level with the table centre.
                    float side = relative == 1 ? 1f : -1f;
                    fanRoot = new Vector2(
                        panelCenter.x + side * (panelHalf + FanGap * scale + cardWidth * CardAspect * 0.5f),
                        tableCenter.y);
                }

                float faceYaw = SeatYaw[relative];
                float angleLimit = faceYaw * Mathf.Deg2Rad;
                // Axes turned by the seat yaw. Cards step along lateralStep, and outer cards fall
                // back along the normal by radius * (1 - cos), so each fan bows away from the
                // table; for the right seat (yaw -90) lateral is (0, 1) and the fall-back is +x.
                Vector2 normalStep = new Vector2(Mathf.Sin(angleLimit), Mathf.Cos(angleLimit));
                Vector2 lateralStep = new Vector2(Mathf.Cos(angleLimit), -Mathf.Sin(angleLimit));
                float radius = spacing / (FanStepDegrees * Mathf.Deg2Rad);

                fan.hasPose = true;
                fan.endYaw = faceYaw;
                float arcStart = tableHeight + fanHeight;
                // The root pose stays as the end pose when the fan is empty.
                fan.endPosition = ScreenToPlane(fanRoot, arcStart);
                fan.endWidth = cardWidth / PixelsPerWorld(arcStart);

                for (int i = 0; i < want; i++)
                {
                    // Same arc as ApplyHandFan, but with the smaller FanStepDegrees.
                    float degrees = (i - (want - 1) * 0.5f) * FanStepDegrees;
                    float radians = degrees * Mathf.Deg2Rad;
                    Vector2 position = fanRoot
                                       + lateralStep * (radius * Mathf.Sin(radians))
                                       - normalStep * (radius * (1f - Mathf.Cos(radians)));
                    // Each later card sits slightly higher so it draws over the
                    // one before it.
                    float height = arcStart + i * 0.004f;
                    float width = cardWidth / PixelsPerWorld(height);
                    ApplyPose(fan.cards[i], ScreenToPlane(position, height), faceYaw + degrees, width, 1f);
                    // The last card's pose becomes the fan end used for flights and piles.
                    if (i == want - 1)
                    {
                        fan.endPosition = ScreenToPlane(position, height);
                        fan.endYaw = faceYaw + degrees;
                        fan.endWidth = width;
                    }
                }
            }
        }

        static bool SeatInCurrentTrick(KingInitialStateDto state, int absoluteSeat)
        {
            if (state.currentTrick == null) return false;
            foreach (KingTableCardDto card in state.currentTrick)
            {
                if (card.seatIndex == absoluteSeat) return true;
            }
            return false;
        }

        // Reads the 2D cards the UI shows, hides them and turns each into a
        // destination for its 3D twin. The sprites are 512x768 with a 501px card.
        void CollectTargets()
        {
            targets.Clear();
            // Includes only active objects; disabled images are then skipped below.
            controller.GetComponentsInChildren(false, imageBuffer);
            Transform root = controller.transform;
            foreach (Image image in imageBuffer)
            {
                if (!image.enabled) continue;
                Sprite sprite = image.sprite;
                if (sprite == null)
                {
                    // Empty trick slots are hidden as well, so they show no blank card.
                    if (image.transform.parent == tableRect && System.Array.IndexOf(SlotNames, image.name) >= 0)
                        image.canvasRenderer.SetAlpha(0f);
                    continue;
                }
                // Images whose sprite is not a card name are left visible and untouched.
                if (!TryParseCard(sprite.name, out int face)) continue;

                Transform card = image.transform;
                string cardName = card.name;
                // The 2D flight animations are replaced by the 3D tweens.
                if (cardName == "PlayedCardAnimation" || cardName == "TableCardAnimation" || cardName == "CollectedCard")
                {
                    image.canvasRenderer.SetAlpha(0f);
                    continue;
                }
                Transform parent = card.parent;
                if (parent == null) continue;

                // A back sprite parses to face -1, so it is marked face down.
                Target target = new Target { face = face, faceDown = face < 0 };
                string parentName = parent.name;
                // Hand and table cards count only when their container sits directly under the
                // controller.
                if (parentName == "LocalHand" && parent.parent == root)
                {
                    target.role = Role.Hand;
                    target.seat = 0;
                    target.order = card.GetSiblingIndex();
                }
                else if (parentName == "CardTable" && parent.parent == root)
                {
                    int slot = System.Array.IndexOf(SlotNames, cardName);
                    if (slot < 0) continue;
                    target.role = Role.Slot;
                    target.seat = slot;
                }
                else
                {
                    if (parent.parent != root) continue;
                    int pile = System.Array.IndexOf(PenaltyNames, parentName);
                    if (pile < 0) continue;
                    target.role = Role.Penalty;
                    target.seat = pile;
                    target.order = card.GetSiblingIndex();
                }

                // Only the alpha is zeroed, so the image keeps its layout and its rect can be read
                // again next frame.
                image.canvasRenderer.SetAlpha(0f);
                RectTransform rect = image.rectTransform;
                Vector3 scale = rect.lossyScale;
                Rect r = rect.rect;
                // Sprites are 512x768 with a 501 px wide card, and the smaller ratio is the one
                // limiting the sprite; for example, a 100x150 rect at scale 1 gives fit 0.195 and
                // widthPx about 97.9.
                float fit = Mathf.Min(r.width * Mathf.Abs(scale.x) / 512f, r.height * Mathf.Abs(scale.y) / 768f);
                target.widthPx = 501f * fit;
                target.screen = ScreenCenter(rect);
                target.angle = rect.eulerAngles.z;

                // Backs share no face, so each is keyed by its own image.
                long key = face >= 0 ? face : 4294967296L + (uint)image.GetHashCode();
                // On a duplicate face the higher role wins (Slot over Hand over Penalty); on a tie
                // the first image found is kept.
                if (!targets.TryGetValue(key, out Target current) || Priority(current.role) < Priority(target.role))
                    targets[key] = target;
            }

            // A card the player has just played is shown in the bottom slot while
            // its play is still pending.
            if (bottomSlotRect != null && controller.TryGetPendingLocalCard(out int suit, out int rank))
            {
                long key = FaceOf(suit, rank);
                if (targets.TryGetValue(key, out Target pending) && pending.role == Role.Hand)
                {
                    Vector3 scale = bottomSlotRect.lossyScale;
                    Rect r = bottomSlotRect.rect;
                    float fit = Mathf.Min(r.width * Mathf.Abs(scale.x) / 512f, r.height * Mathf.Abs(scale.y) / 768f);
                    pending.role = Role.Slot;
                    pending.seat = 0;
                    pending.widthPx = 501f * fit;
                    pending.screen = ScreenCenter(bottomSlotRect);
                    pending.angle = bottomSlotRect.eulerAngles.z;
                    targets[key] = pending;
                }
            }
        }

        static int Priority(Role role)
        {
            if (role == Role.Slot) return 3;
            if (role == Role.Hand) return 2;
            return 1;
        }

        // Sprite names are "suit_rank" (suit 0-3, rank 2-14) or "back".
        static bool TryParseCard(string spriteName, out int face)
        {
            face = -1;
            if (string.IsNullOrEmpty(spriteName)) return false;
            if (spriteName == "back") return true;
            int separator = spriteName.IndexOf('_');
            if (separator <= 0 || separator != spriteName.LastIndexOf('_')) return false;
            if (!int.TryParse(spriteName.Substring(0, separator), out int suit)
                || !int.TryParse(spriteName.Substring(separator + 1), out int rank))
                return false;
            if (suit < 0 || suit > 3 || rank < 2 || rank > 14) return false;
            face = FaceOf(suit, rank);
            return true;
        }

        void UpdateVisuals()
        {
            // Unscaled time, so the animations ignore Time.timeScale.
            float now = Time.unscaledTime;
            float deltaTime = Time.unscaledDeltaTime;
            foreach (Visual visual in visuals.Values) visual.seen = false;

            foreach (KeyValuePair<long, Target> pair in targets)
            {
                Target target = pair.Value;
                bool created = !visuals.TryGetValue(pair.Key, out Visual visual);
                if (created)
                {
                    visual = new Visual
                    {
                        key = pair.Key,
                        face = target.face,
                        transform = CreateCardObject("Card " + target.face, target.face).transform,
                        slotSerial = -1
                    };
                    visuals[pair.Key] = visual;
                }
                // A new serial is taken when a card newly enters a slot, comes from another role,
                // or is reclaimed while exiting, so it lands on top of the pile.
                if (target.role == Role.Slot && (created || visual.role != Role.Slot || visual.exiting))
                    visual.slotSerial = slotSerialCounter++;

                float height = RestHeight(target, visual);
                Vector3 position = ScreenToPlane(target.screen, height);
                float width = target.widthPx / PixelsPerWorld(height);
                // Unity's positive yaw turns clockwise seen from above, while a UI's positive z
                // turns anticlockwise on screen, hence the negation.
                float yaw = -target.angle;
                if (target.role == Role.Slot) yaw += SeatYaw[target.seat] + SlotJitter(target.face);
                float flip = target.faceDown ? 1f : 0f;

                if (created)
                {
                    // An opponent's card is played out of that opponent's fan.
                    Fan fan = target.role == Role.Slot ? fans[target.seat] : null;
                    // An opponent's new slot card starts face down at the fan end and turns over
                    // as it flies; all other new cards snap into place.
                    if (fan != null && target.seat != 0 && fan.hasPose)
                    {
                        Snap(visual, fan.endPosition, fan.endYaw, fan.endWidth, 1f);
                        StartTween(visual, position, yaw, width, flip, flightSeconds, flightLift, now);
                    }
                    else
                    {
                        Snap(visual, position, yaw, width, flip);
                    }
                }
                else if (visual.exiting || visual.role != target.role || visual.seat != target.seat)
                {
                    visual.exiting = false;
                    float lift = target.role == Role.Penalty ? flightLift * 0.55f : flightLift;
                    float seconds = target.role == Role.Penalty ? collectSeconds : flightSeconds;
                    StartTween(visual, position, yaw, width, flip, seconds, lift, now);
                }
                else if (visual.tweening)
                {
                    visual.toPosition = position;
                    visual.toYaw = yaw;
                    visual.toWidth = width;
                    visual.toFlip = flip;
                }
                else
                {
                    // Frame-rate independent exponential glide; for example, with speed 14 at 1/60
                    // s, blend is about 0.208 of the remaining gap per frame.
                    float blend = 1f - Mathf.Exp(-glideSpeed * deltaTime);
                    visual.position = Vector3.Lerp(visual.position, position, blend);
                    visual.yaw = Mathf.LerpAngle(visual.yaw, yaw, blend);
                    visual.width = Mathf.Lerp(visual.width, width, blend);
                    visual.flip = Mathf.Lerp(visual.flip, flip, blend);
                }
                visual.role = target.role;
                visual.seat = target.seat;
                visual.seen = true;
            }

            removeBuffer.Clear();
            foreach (KeyValuePair<long, Visual> pair in visuals)
            {
                Visual visual = pair.Value;
                // A slot card that vanished flies face down to the winner's pile when both the
                // winner and the pile pose are known; anything else is removed at once.
                if (!visual.seen && !visual.exiting)
                {
                    // A card leaving the table flies to the trick winner's pile.
                    if (visual.role == Role.Slot && visual.face >= 0
                        && trickWinners.TryGetValue(visual.face, out int winner)
                        && TryGetPilePose(winner, out Vector3 pilePosition, out float pileYaw, out float pileWidth))
                    {
                        visual.exiting = true;
                        StartTween(visual, pilePosition, pileYaw, pileWidth, 1f, collectSeconds, flightLift * 0.5f, now);
                    }
                    else
                    {
                        removeBuffer.Add(pair.Key);
                        continue;
                    }
                }
                // Exiting cards keep stepping even though no target holds them, and are queued for
                // removal when the flight ends.
                if (visual.tweening) StepTween(visual, now);
                if (visual.exiting && !visual.tweening)
                    removeBuffer.Add(pair.Key);
                else
                    ApplyPose(visual.transform, visual.position, visual.yaw, visual.width, visual.flip);
            }

            // Removal is deferred to this loop because the dictionary cannot change while it is
            // being enumerated.
            foreach (long key in removeBuffer)
            {
                if (visuals.TryGetValue(key, out Visual gone))
                {
                    if (gone.transform != null) Destroy(gone.transform.gameObject);
                    visuals.Remove(key);
                }
            }
        }

        float RestHeight(Target target, Visual visual)
        {
            if (target.role == Role.Hand) return tableHeight + handHeight + target.order * 0.004f;
            if (target.role == Role.Slot)
            {
                // Each newly played card lies a little above the ones before it.
                return tableHeight + 0.004f + Mathf.Max(0, visual.slotSerial) % 8 * 0.012f;
            }
            // Penalty pile cards stack 0.01 per sibling.
            return tableHeight + 0.003f + target.order * 0.01f;
        }

        // A small fixed twist per card so played cards do not look stamped.
        static float SlotJitter(int face)
        {
            // For non-negative faces the result lies between -6 and 6 degrees; for example, face
            // 44 gives 348449 % 13 = 10, so 4 degrees.
            return (face * 7919 + 13) % 13 - 6f;
        }

        /// <summary>
        /// An opponent's pile is at the fan end at 80% of its width. The local pile is placed 70
        /// reference pixels beyond the right edge of the bottom panel, just above the table.
        /// Returns false when neither can be found.
        /// </summary>
        bool TryGetPilePose(int winnerSeat, out Vector3 position, out float yaw, out float width)
        {
            position = default;
            yaw = SeatYaw[winnerSeat];
            width = 0f;
            if (winnerSeat != 0)
            {
                Fan fan = fans[winnerSeat];
                if (!fan.hasPose) return false;
                position = fan.endPosition;
                width = fan.endWidth * 0.8f;
                return true;
            }
            RectTransform panel = playerPanels[0];
            if (panel == null) return false;
            float scale = ContentScale;
            Vector2 screen = ScreenCenter(panel) + new Vector2((panel.rect.width * 0.5f + 70f) * scale, 0f);
            float height = tableHeight + 0.01f;
            position = ScreenToPlane(screen, height);
            width = FanCardWidth * scale / PixelsPerWorld(height) * 0.8f;
            return true;
        }

        /// <summary>
        /// Jumps straight to a pose and cancels any flight.
        /// </summary>
        static void Snap(Visual visual, Vector3 position, float yaw, float width, float flip)
        {
            visual.tweening = false;
            visual.position = position;
            visual.yaw = yaw;
            visual.width = width;
            visual.flip = flip;
        }

        static void StartTween(Visual visual, Vector3 position, float yaw, float width, float flip,
            float duration, float lift, float now)
        {
            visual.tweening = true;
            visual.tweenStart = now;
            // The 0.01 floor prevents a zero divisor in StepTween.
            visual.tweenDuration = Mathf.Max(0.01f, duration);
            visual.tweenLift = lift;
            visual.fromPosition = visual.position;
            visual.fromYaw = visual.yaw;
            visual.fromWidth = visual.width;
            visual.fromFlip = visual.flip;
            visual.toPosition = position;
            visual.toYaw = yaw;
            visual.toWidth = width;
            visual.toFlip = flip;
        }

        // Smoothstep along the way, with an arc lifting the card mid-flight.
        static void StepTween(Visual visual, float now)
        {
            // For example, at t 0.5 eased is 0.5 and the lift is at its peak; the sine keeps the
            // lift at 0 at both ends, so the card lands exactly on its destination.
            float t = Mathf.Clamp01((now - visual.tweenStart) / visual.tweenDuration);
            float eased = t * t * (3f - 2f * t);
            visual.position = Vector3.Lerp(visual.fromPosition, visual.toPosition, eased)
                              + Vector3.up * (visual.tweenLift * Mathf.Sin(t * Mathf.PI));
            visual.yaw = Mathf.LerpAngle(visual.fromYaw, visual.toYaw, eased);
            visual.width = Mathf.Lerp(visual.fromWidth, visual.toWidth, eased);
            visual.flip = Mathf.Lerp(visual.fromFlip, visual.toFlip, eased);
            if (t >= 1f) visual.tweening = false;
        }

        static void ApplyPose(Transform card, Vector3 position, float yaw, float width, float flip)
        {
            float thickness = CardThickness * width;
            card.position = position + Vector3.up * (thickness * flip);
            // Yaw first, then a half turn about the card's own long axis scaled by flip; the lift
            // grows with flip by the scaled thickness.
            card.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, 0f, 180f * flip);
            // Width is used directly as a uniform scale of the card mesh.
            card.localScale = new Vector3(width, width, width);
        }

        GameObject CreateCardObject(string objectName, int face)
        {
            GameObject go = new GameObject(objectName);
            go.transform.SetParent(cardRoot, false);
            go.AddComponent<MeshFilter>().sharedMesh = cardMesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            Material front = face >= 0 ? GetFaceMaterial(face) : backMaterial;
            // Sub-materials in order: front, back and edge. A back-only card (face -1) uses the
            // back material on both faces.
            renderer.sharedMaterials = new[] { front, backMaterial, edgeMaterial };
            return go;
        }

        Material GetFaceMaterial(int face)
        {
            // Cached per face; a material destroyed elsewhere reads as null and is rebuilt.
            if (faceMaterials.TryGetValue(face, out Material material) && material != null) return material;
            Sprite sprite = KingCardVisuals.GetFace(face / 16, face % 16);
            material = new Material(faceMaterial) { name = "King3D Face " + face };
            if (sprite != null) material.mainTexture = sprite.texture;
            faceMaterials[face] = material;
            return material;
        }

        // The UI's lead-card glow is hidden and redrawn under the 3D card in
        // the slot it points at.
        void UpdateGlow()
        {
            Image leadGlow = null;
            if (tableRect != null)
            {
                Transform found = tableRect.Find("LeadCardGlow");
                if (found != null) leadGlow = found.GetComponent<Image>();
            }

            Visual lead = null;
            if (leadGlow != null && leadGlow.isActiveAndEnabled)
            {
                leadGlow.canvasRenderer.SetAlpha(0f);
                Vector2 offset = leadGlow.rectTransform.anchoredPosition;
                // The seat comes from the glow's dominant offset axis: x > 0 is right (1), x < 0
                // is left (3), y > 0 is top (2), otherwise bottom (0). For example, (0, -120)
                // gives 0.
                int seat = Mathf.Abs(offset.x) > Mathf.Abs(offset.y)
                    ? (offset.x > 0f ? 1 : 3)
                    : (offset.y > 0f ? 2 : 0);
                foreach (Visual visual in visuals.Values)
                {
                    if (visual.role == Role.Slot && visual.seat == seat && !visual.exiting)
                    {
                        lead = visual;
                        break;
                    }
                }
            }

            // The glow is hidden while the lead card is still flying, so it never trails behind
            // the card.
            if (lead == null || lead.tweening || glowMaterial == null)
            {
                if (glow != null && glow.gameObject.activeSelf) glow.gameObject.SetActive(false);
                return;
            }

            if (glow == null)
            {
                GameObject go = new GameObject("King3D Lead Glow");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = cardMesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = new[] { glowMaterial, glowMaterial, glowMaterial };
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                glow = go.transform;
            }
            if (!glow.gameObject.activeSelf) glow.gameObject.SetActive(true);

            // Slightly wider and deeper than the card, thin, and flat on the table beneath the
            // card's centre.
            float size = lead.width * 1.075f;
            glow.position = new Vector3(lead.position.x, tableHeight + 0.001f, lead.position.z);
            glow.rotation = Quaternion.Euler(0f, lead.yaw, 0f);
            glow.localScale = new Vector3(size, size * 0.08f, size * 0.975f);
        }
    }
}
