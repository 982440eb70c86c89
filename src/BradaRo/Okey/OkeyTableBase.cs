using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BradaRo.Okey
{
    /// <summary>
    /// The 3D table that the offline Okey, offline 101 and online controllers share: the
    /// camera hung over my side (see <see cref="Okey3DLayout"/>), the 106 tile views, my
    /// rack's slots, the HUD, and the pointer input every tile view forwards here. The
    /// subclass holds the game; this class only shows it and turns gestures into its hooks:
    /// a tap on a table tile draws, a double tap on a rack tile discards, a rack tile dropped
    /// on the rack moves there, dropped on my discard spot is thrown, dropped anywhere else
    /// is offered to the subclass (finish, lay off, take the okey).
    ///
    /// All three controllers sit in the OkeyGame scene; only the one whose
    /// <see cref="ShouldRun"/> holds builds the table, the others switch themselves off.
    /// </summary>
    public abstract class OkeyTableBase : MonoBehaviour, IOkeyTileInput
    {
        /// <summary>Lets the bot logic play seat 0 too (tests and demos).</summary>
        public static bool AutoPlayHuman;

        /// <summary>Location codes besides the ones the subclasses use (0 pile, 1 indicator,
        /// 2 finish spot, 3 reveal, 100 + i meld i): racks are 10 + seat, discards 20 + seat.</summary>
        const int RackLocation = 10, DiscardLocation = 20, Nowhere = -1;
        /// <summary>Two taps on one tile within this many seconds are a double tap.</summary>
        const float DoubleTapSeconds = 0.35f;
        /// <summary>A drop within this screen distance of a rack slot lands on the rack.</summary>
        const float RackDropRadius = 0.08f;
        /// <summary>Screen distance from a meld's tiles within which a drop is "on" that meld.</summary>
        const float MeldUnderRadius = 0.06f;

        protected OkeyHud hud;
        /// <summary>Seat names, local seats: me, right, across, left. Online views overwrite them.</summary>
        protected readonly string[] names = { "Sen", "Bot 1", "Bot 2", "Bot 3" };
        /// <summary>True while the deal animation runs; the subclass sets and clears it.</summary>
        protected bool dealing;
        /// <summary>The tile following the pointer, or null.</summary>
        protected OkeyTileView dragged;
        protected readonly int[] location = new int[OkeyTiles.TileCount];
        protected readonly OkeyTileView[] tiles = new OkeyTileView[OkeyTiles.TileCount];

        Camera cam;
        /// <summary>My rack: row-major, -1 for an empty slot.</summary>
        readonly int[] slots = new int[Okey3DLayout.RackRows * Okey3DLayout.RackSlots];
        readonly HashSet<int> selected = new HashSet<int>();
        readonly Vector3[] seatAnchors = new Vector3[4];
        bool selectMode;
        int lastTapTile = -1;
        float lastTapTime;
        MeshRenderer discardMarker, takeMarker, turnMarker;

        // ---- What the subclasses provide ------------------------------------------

        protected abstract OkeyVariant Variant { get; }
        protected abstract bool HasGame { get; }
        /// <summary>The local seat on turn, -1 for none.</summary>
        protected abstract int TurnSeat { get; }
        protected abstract List<int> MyHand { get; }
        protected abstract int OkeyKindNow { get; }
        protected abstract int PileInitialCount { get; }
        protected abstract bool AceHigh { get; }
        protected abstract void StartMatch();
        protected abstract void HandleTap(int tile);
        /// <summary>A drag started on a table tile; returns the tile now in my rack to keep dragging, or -1.</summary>
        protected abstract int DrawByDrag(int tile);
        protected abstract void HandleDoubleTap(int tile);
        /// <summary>A rack tile dropped on the table at a screen point; false sends it back to the rack.</summary>
        protected abstract bool HandleDropOnTable(int tile, Vector2 point);
        protected abstract bool DropPreview(int tile, Vector2 point, out Vector3 position, out float scale);
        protected abstract void GetMarkerState(out bool discardHot, out bool takeHot);
        protected abstract void Layout(bool deal = false);

        protected virtual bool ShouldRun => !OkeyPlayContext.IsOnline && OkeyVariantContext.Current == Variant;
        protected virtual bool InputLocked => false;
        /// <summary>Offline games are started from the game selection.</summary>
        protected virtual string ExitScene => "GameSelection";
        protected virtual bool SortByPoints => false;
        protected virtual bool PileLabelOnLeft => false;
        protected virtual float TableDragScale => Okey3DLayout.TableTileScale;
        protected virtual void OnHudCreated() { }
        protected virtual void Tick() { }
        protected virtual bool CanSelectGroup(List<int> group) => false;
        protected virtual void SelectedPushedUp() { }
        protected virtual void OnRackChanged() { }

        protected bool SelectMode => selectMode;

        // ---- Lifecycle ---------------------------------------------------------------

        protected virtual void Awake()
        {
            if (!ShouldRun)
            {
                enabled = false;
                return;
            }
            Okey3DLayout.ApplyAspect((float)Screen.width / Mathf.Max(1, Screen.height));
            var camera = new GameObject("Okey Camera");
            camera.transform.SetPositionAndRotation(Okey3DLayout.CameraPosition, Okey3DLayout.CameraRotation);
            cam = camera.AddComponent<Camera>();
            cam.fieldOfView = Okey3DLayout.CurrentFov;
            // Tile views get their pointer events through a physics raycast from this camera.
            camera.AddComponent<PhysicsRaycaster>();

            for (int t = 0; t < OkeyTiles.TileCount; t++)
            {
                var go = new GameObject("Tile " + t, typeof(MeshRenderer), typeof(BoxCollider));
                go.GetComponent<BoxCollider>().size = new Vector3(Okey3DLayout.TileW, Okey3DLayout.TileH, Okey3DLayout.TileT);
                var view = go.AddComponent<OkeyTileView>();
                view.Tile = t;
                view.Input = this;
                tiles[t] = view;
                location[t] = Nowhere;
            }
            for (int i = 0; i < slots.Length; i++) slots[i] = -1;
            discardMarker = Marker("Discard Marker", Okey3DLayout.DiscardSpot(0));
            takeMarker = Marker("Take Marker", Okey3DLayout.DiscardSpot(3));
            turnMarker = Marker("Turn Marker", Okey3DLayout.SeatPosition(0));
            for (int i = 0; i < 4; i++) seatAnchors[i] = Okey3DLayout.SeatPosition(i);
            // The side plates go in the margin beyond the table's rim.
            float rim = Okey3DLayout.FeltHalfWidth + Okey3DLayout.RimWidth;
            seatAnchors[1] = new Vector3(rim, 0f, Okey3DLayout.SideSeatZ);
            seatAnchors[3] = new Vector3(-rim, 0f, Okey3DLayout.SideSeatZ);

            hud = OkeyHud.Create();
            hud.SetTitle(Variant == OkeyVariant.YuzBir ? "101 OKEY" : "OKEY");
            hud.MenuClicked = AskLeave;
            hud.SortRunsClicked = SortRuns;
            hud.SortPairsClicked = SortPairs;
            OnHudCreated();
        }

        void Start() => StartMatch();

        void Update()
        {
            Tick();
            if (!HasGame) return;
            GetMarkerState(out bool discardHot, out bool takeHot);
            discardMarker.enabled = discardHot;
            takeMarker.enabled = takeHot;
            int turn = TurnSeat;
            turnMarker.enabled = turn >= 0;
            if (turn >= 0) turnMarker.transform.position = Okey3DLayout.SeatPosition(turn);
            hud.PlaceLabels(cam, seatAnchors, Okey3DLayout.PileLabelSpot(PileInitialCount, PileLabelOnLeft));
        }

        static MeshRenderer Marker(string name, Vector3 position)
        {
            var go = new GameObject(name, typeof(MeshRenderer));
            go.transform.position = position;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.enabled = false;
            return renderer;
        }

        // ---- Leaving and sharing -----------------------------------------------------

        protected virtual void AskLeave()
        {
            if (hud.DialogOpen) return;
            hud.ShowDialog("Oyundan çık", "Oyunu bırakıp çıkmak istiyor musun?",
                "ÇIK", GoMenu, "DEVAM ET", null);
        }

        protected void GoMenu() => SceneManager.LoadScene(ExitScene);

        /// <summary>
        /// The result card: seats ranked by score (low first when low wins), ties in seat order.
        /// </summary>
        protected void ShareResult(AppGameType game, int[] scores, bool lowWins, int winner, string detail)
        {
            var order = new List<int> { 0, 1, 2, 3 };
            order.Sort((a, b) => scores[a] != scores[b]
                ? (lowWins ? scores[a].CompareTo(scores[b]) : scores[b].CompareTo(scores[a]))
                : a.CompareTo(b));
            var rows = new List<ResultCard.Row>();
            foreach (int s in order)
                rows.Add(new ResultCard.Row(names[s], scores[s].ToString(), s == winner));
            string title = winner == 0 ? "KAZANDIN!" : ResultCard.Upper(names[winner]) + " KAZANDI!";
            if (!ResultCard.Share(game, title, detail, rows, out string fallback))
                Debug.Log(fallback != null
                    ? "Sonuç kartı hazırlandı (bu cihazda paylaşma penceresi yok): " + fallback
                    : "Sonuç kartı hazırlanamadı.");
        }

        // ---- My rack -----------------------------------------------------------------

        int SlotOf(int tile) => Array.IndexOf(slots, tile);

        /// <summary>After a deal: my hand in the order dealt, from the first slot on.</summary>
        protected void ArrangeDealtHand()
        {
            for (int i = 0; i < slots.Length; i++) slots[i] = -1;
            selected.Clear();
            if (!HasGame) return;
            var hand = MyHand;
            for (int i = 0; i < hand.Count && i < slots.Length; i++) slots[i] = hand[i];
        }

        protected void PutInFirstEmptySlot(int tile)
        {
            if (SlotOf(tile) >= 0) return;
            int free = Array.IndexOf(slots, -1);
            if (free >= 0) slots[free] = tile;
        }

        protected void ClearSlot(int tile)
        {
            int slot = SlotOf(tile);
            if (slot >= 0) slots[slot] = -1;
            selected.Remove(tile);
        }

        /// <summary>Tiles can leave or join my hand without the slot calls (melds laid, online
        /// views): drop the ones gone, put new ones in empty slots.</summary>
        void SyncRack()
        {
            var hand = MyHand;
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] >= 0 && !hand.Contains(slots[i])) { selected.Remove(slots[i]); slots[i] = -1; }
            foreach (int tile in hand) PutInFirstEmptySlot(tile);
        }

        /// <summary>Wilds last; otherwise colour, then number. A false joker sorts as the kind it stands for.</summary>
        protected int SortKey(int tile)
        {
            int okey = OkeyKindNow;
            return OkeyTiles.IsWild(tile, okey) ? 1000 + tile : OkeyTiles.EffectiveKind(tile, okey);
        }

        /// <summary>SERİ DİZ: the best melds, a gap after each, then the loose tiles in order.</summary>
        protected void SortRuns()
        {
            if (!HasGame || dragged != null) return;
            int okey = OkeyKindNow;
            var arrangement = OkeyHandSolver.BestArrangement(MyHand, okey, AceHigh, SortByPoints);
            var groups = new List<List<int>>();
            foreach (var meld in arrangement.Melds)
            {
                // The solver lists real tiles first; the meld rules put a run's wilds in their places.
                var placed = OkeyMeldRules.TryMakeMeld(meld.Tiles, okey, AceHigh);
                groups.Add(new List<int>(placed != null ? placed.Tiles : meld.Tiles));
            }
            var loose = new List<int>(arrangement.Loose);
            loose.Sort((a, b) => SortKey(a).CompareTo(SortKey(b)));
            FillRack(groups, loose);
        }

        /// <summary>ÇİFT DİZ: equal tiles side by side as pairs, then the singles and the wilds.</summary>
        protected void SortPairs()
        {
            if (!HasGame || dragged != null) return;
            var hand = new List<int>(MyHand);
            hand.Sort((a, b) => SortKey(a).CompareTo(SortKey(b)));
            var pairs = new List<List<int>>();
            var loose = new List<int>();
            for (int i = 0; i < hand.Count; i++)
            {
                if (i + 1 < hand.Count && SortKey(hand[i]) < 1000 && SortKey(hand[i]) == SortKey(hand[i + 1]))
                {
                    pairs.Add(new List<int> { hand[i], hand[i + 1] });
                    i++;
                }
                else loose.Add(hand[i]);
            }
            FillRack(pairs, loose);
        }

        /// <summary>Groups never straddle the two rows: each goes, a gap after it, in the first row
        /// with room for it, and the loose tiles fill what is left, row by row. When they do not
        /// fit so, every tile goes in order without gaps.</summary>
        void FillRack(List<List<int>> groups, List<int> loose)
        {
            for (int i = 0; i < slots.Length; i++) slots[i] = -1;
            selected.Clear();
            int width = Okey3DLayout.RackSlots, row = 0;
            var col = new int[Okey3DLayout.RackRows];
            bool fits = true;
            foreach (var group in groups)
            {
                int first = Array.FindIndex(col, c => c + group.Count <= width);
                if (first < 0) { fits = false; break; }
                foreach (int tile in group) slots[first * width + col[first]++] = tile;
                col[first]++;
            }
            foreach (int tile in loose)
            {
                if (!fits) break;
                while (row < Okey3DLayout.RackRows && col[row] >= width) row++;
                if (row >= Okey3DLayout.RackRows) { fits = false; break; }
                slots[row * width + col[row]++] = tile;
            }
            if (!fits)
            {
                for (int i = 0; i < slots.Length; i++) slots[i] = -1;
                int next = 0;
                foreach (var group in groups) foreach (int tile in group) slots[next++] = tile;
                foreach (int tile in loose) slots[next++] = tile;
            }
            OnRackChanged();
            Layout();
        }

        /// <summary>Runs of adjacent occupied slots, row by row.</summary>
        protected IEnumerable<List<int>> RackGroups()
        {
            SyncRack();
            var groups = new List<List<int>>();
            int width = Okey3DLayout.RackSlots;
            for (int row = 0; row < Okey3DLayout.RackRows; row++)
            {
                List<int> current = null;
                for (int col = 0; col < width; col++)
                {
                    int tile = slots[row * width + col];
                    if (tile < 0) { current = null; continue; }
                    if (current == null) groups.Add(current = new List<int>());
                    current.Add(tile);
                }
            }
            return groups;
        }

        /// <summary>The groups of <paramref name="groups"/> that hold a selected tile.</summary>
        protected List<List<int>> SelectedGroups(List<List<int>> groups)
        {
            var result = new List<List<int>>();
            foreach (var group in groups)
                if (group.Exists(selected.Contains)) result.Add(group);
            return result;
        }

        protected void SetSelectMode(bool on)
        {
            if (selectMode == on) return;
            selectMode = on;
            selected.Clear();
            if (HasGame) Layout();
            OnRackChanged();
        }

        /// <summary>In select mode a tap picks or drops the whole rack group the tile is in.</summary>
        void ToggleSelection(int tile)
        {
            foreach (var group in RackGroups())
            {
                if (!group.Contains(tile)) continue;
                if (selected.Contains(tile)) foreach (int t in group) selected.Remove(t);
                else if (CanSelectGroup(group)) foreach (int t in group) selected.Add(t);
                break;
            }
            Layout();
            OnRackChanged();
        }

        /// <summary>Moves a rack tile to the slot under the pointer, pushing its neighbours aside
        /// towards the nearest gap in that row (swapping when the row is full).</summary>
        void MoveInRack(int tile, int target)
        {
            int from = SlotOf(tile);
            if (from < 0 || from == target) return;
            slots[from] = -1;
            if (slots[target] >= 0)
            {
                int width = Okey3DLayout.RackSlots, rowStart = target / width * width;
                int gap = -1;
                for (int i = target + 1; i < rowStart + width && gap < 0; i++) if (slots[i] < 0) gap = i;
                if (gap >= 0)
                    for (int i = gap; i > target; i--) slots[i] = slots[i - 1];
                else
                {
                    for (int i = target - 1; i >= rowStart && gap < 0; i--) if (slots[i] < 0) gap = i;
                    if (gap >= 0)
                        for (int i = gap; i < target; i++) slots[i] = slots[i + 1];
                    else slots[from] = slots[target];
                }
            }
            slots[target] = tile;
        }

        // ---- Layout helpers ----------------------------------------------------------

        /// <summary>Sends a tile to a pose; <paramref name="shown"/> false hides it once it arrives.
        /// The dragged tile stays under the pointer.</summary>
        protected void Place(int tile, int where, Vector3 position, Quaternion rotation, float scale = 1f,
            float delay = 0f, bool shown = true)
        {
            location[tile] = where;
            var view = tiles[tile];
            if (view == dragged) return;
            if (shown) view.SetShown(true);
            view.MoveTo(position, rotation, scale, 0.28f, 0f, delay);
            if (!shown) view.HideWhenArrived();
        }

        /// <summary>Every tile back to the middle, face down, before a deal.</summary>
        protected void GatherTiles()
        {
            var gathered = Okey3DLayout.PileCenter + new Vector3(0f, Okey3DLayout.TileT, 0f);
            for (int t = 0; t < tiles.Length; t++)
            {
                location[t] = Nowhere;
                tiles[t].SetShown(true);
                tiles[t].Snap(gathered, Okey3DLayout.FaceDown, Okey3DLayout.PileTileScale);
            }
        }

        protected void LayoutPile(List<int> pile)
        {
            for (int i = 0; i < pile.Count; i++)
            {
                Okey3DLayout.PileTilePose(i, PileInitialCount, out Vector3 position, out Quaternion rotation);
                Place(pile[i], 0, position, rotation, Okey3DLayout.PileTileScale);
            }
        }

        protected void LayoutMyRack(Func<float> delay)
        {
            SyncRack();
            int width = Okey3DLayout.RackSlots;
            // A selected group stands a little higher on the rack.
            var lift = Okey3DLayout.SeatRotation(0) * new Vector3(0f, 0.45f, 0f);
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] < 0) continue;
                Okey3DLayout.RackTilePose(0, i / width, i % width, out Vector3 position, out Quaternion rotation);
                if (selected.Contains(slots[i])) position += lift;
                Place(slots[i], RackLocation, position, rotation, 1f, delay());
            }
        }

        protected void LayoutBotRack(int seat, List<int> hand, Func<float> delay) =>
            LayoutRack(seat, hand, Quaternion.identity, delay);

        /// <summary>My seat's tiles turned away from the camera (a spectator sees no hand).</summary>
        protected void LayoutClosedRack(List<int> hand, Func<float> delay) =>
            LayoutRack(0, hand, Quaternion.Euler(0f, 180f, 0f), delay);

        void LayoutRack(int seat, List<int> hand, Quaternion turn, Func<float> delay)
        {
            int width = Okey3DLayout.RackSlots;
            for (int i = 0; i < hand.Count; i++)
            {
                Okey3DLayout.RackTilePose(seat, i / width % Okey3DLayout.RackRows, i % width,
                    out Vector3 position, out Quaternion rotation);
                Place(hand[i], RackLocation + seat, position, rotation * turn, 1f, delay());
            }
        }

        /// <summary>The newest few discards are stacked on the seat's spot; older ones go under them.</summary>
        protected void LayoutDiscards(int seat, List<int> discards)
        {
            int firstShown = Mathf.Max(0, discards.Count - Okey3DLayout.DiscardVisibleCount);
            for (int i = 0; i < discards.Count; i++)
            {
                int tile = discards[i];
                Okey3DLayout.DiscardTilePose(seat, Mathf.Max(0, i - firstShown), tile,
                    out Vector3 position, out Quaternion rotation);
                Place(tile, DiscardLocation + seat, position, rotation, Okey3DLayout.TableTileScale, 0f, i >= firstShown);
            }
        }

        // ---- Screen hit tests ----------------------------------------------------------

        /// <summary>Distance on screen between a point and a world position, in screen heights.</summary>
        protected float ScreenDistance(Vector2 point, Vector3 world)
        {
            Vector3 screen = cam.WorldToScreenPoint(world);
            return (new Vector2(screen.x, screen.y) - point).magnitude / Mathf.Max(1, Screen.height);
        }

        protected bool NearWorld(Vector2 point, Vector3 world, float radius) => ScreenDistance(point, world) <= radius;

        float MeldDistance(Vector2 point, OkeyTableMeld meld)
        {
            float best = float.MaxValue;
            foreach (int t in meld.Tiles) best = Mathf.Min(best, ScreenDistance(point, tiles[t].transform.position));
            return best;
        }

        /// <summary>The meld holding an okey that the point is over, or -1.</summary>
        protected int OkeyMeldUnder(Vector2 point, List<OkeyTableMeld> melds, int okeyKind)
        {
            int found = -1;
            float nearest = MeldUnderRadius;
            for (int i = 0; i < melds.Count; i++)
            {
                if (!melds[i].Tiles.Exists(t => OkeyTiles.IsWild(t, okeyKind))) continue;
                float distance = MeldDistance(point, melds[i]);
                if (distance <= nearest) { nearest = distance; found = i; }
            }
            return found;
        }

        /// <summary>
        /// The nearest meld the tile can be laid off on, or -1. <paramref name="screen"/> is that
        /// meld's distance, <paramref name="gap"/> the distance to the nearest meld of any kind, and
        /// <paramref name="position"/> where the tile would go: past the end it extends.
        /// </summary>
        protected int LayOffTarget(List<OkeyTableMeld> melds, int tile, int okeyKind, Vector2 point,
            out float screen, out float gap, out Vector3 position)
        {
            int best = -1;
            screen = float.MaxValue;
            gap = float.MaxValue;
            position = default;
            for (int i = 0; i < melds.Count; i++)
            {
                float distance = MeldDistance(point, melds[i]);
                gap = Mathf.Min(gap, distance);
                if (distance >= screen || !OkeyMeldRules.CanLayOff(melds[i], tile, okeyKind, out bool atStart)) continue;
                best = i;
                screen = distance;
                var meldTiles = melds[i].Tiles;
                var step = new Vector3(Okey3DLayout.MeldPitch, 0f, 0f);
                position = atStart
                    ? tiles[meldTiles[0]].transform.position - step
                    : tiles[meldTiles[meldTiles.Count - 1]].transform.position + step;
            }
            return best;
        }

        /// <summary>The rack slot nearest a screen point, or -1 when the point is off the rack.</summary>
        int RackSlotAt(Vector2 point)
        {
            int found = -1, width = Okey3DLayout.RackSlots;
            float nearest = RackDropRadius;
            for (int i = 0; i < slots.Length; i++)
            {
                Okey3DLayout.RackTilePose(0, i / width, i % width, out Vector3 position, out _);
                float distance = ScreenDistance(point, position);
                if (distance <= nearest) { nearest = distance; found = i; }
            }
            return found;
        }

        // ---- Pointer input (IOkeyTileInput) --------------------------------------------

        bool Accepting => !InputLocked && HasGame && !dealing;

        public void TileClicked(OkeyTileView view, PointerEventData eventData)
        {
            if (!Accepting || dragged != null) return;
            int tile = view.Tile;
            if (SlotOf(tile) < 0)
            {
                HandleTap(tile);
                return;
            }
            if (selectMode)
            {
                ToggleSelection(tile);
                return;
            }
            bool second = tile == lastTapTile && Time.unscaledTime - lastTapTime <= DoubleTapSeconds;
            lastTapTile = second ? -1 : tile;
            lastTapTime = Time.unscaledTime;
            if (second) HandleDoubleTap(tile);
        }

        /// <summary>A long press has no move of its own on this table.</summary>
        public void TileHeld(OkeyTileView view) { }

        public void TileDragBegan(OkeyTileView view, PointerEventData eventData)
        {
            if (!Accepting || dragged != null) return;
            int tile = view.Tile;
            if (SlotOf(tile) < 0)
            {
                tile = DrawByDrag(tile);
                if (tile < 0) return;
            }
            dragged = tiles[tile];
            dragged.SetShown(true);
        }

        public void TileDragged(OkeyTileView view, PointerEventData eventData)
        {
            if (dragged == null) return;
            Vector2 point = eventData.position;
            int tile = dragged.Tile;
            int slot = RackSlotAt(point);
            if (slot >= 0)
            {
                Okey3DLayout.RackTilePose(0, slot / Okey3DLayout.RackSlots, slot % Okey3DLayout.RackSlots,
                    out Vector3 rackPosition, out Quaternion rackRotation);
                dragged.Snap(rackPosition + rackRotation * new Vector3(0f, 0f, -0.3f), rackRotation, 1f);
            }
            else if (DropPreview(tile, point, out Vector3 position, out float scale))
                dragged.Snap(position + new Vector3(0f, 0.3f, 0f), Okey3DLayout.FaceUp, scale);
            else
                dragged.Snap(OnTable(point), Okey3DLayout.FaceUp, TableDragScale);
        }

        public void TileDragEnded(OkeyTileView view, PointerEventData eventData)
        {
            if (dragged == null) return;
            int tile = dragged.Tile;
            dragged = null;
            Vector2 point = eventData.position;
            if (!HasGame || SlotOf(tile) < 0)
            {
                if (HasGame) Layout();
                return;
            }
            int slot = RackSlotAt(point);
            if (slot >= 0)
            {
                MoveInRack(tile, slot);
                OnRackChanged();
            }
            else if (selectMode && selected.Contains(tile))
                SelectedPushedUp();
            else if (NearWorld(point, Okey3DLayout.DiscardSpot(0), 0.16f))
                HandleDoubleTap(tile);
            else
                HandleDropOnTable(tile, point);
            if (HasGame) Layout();
        }

        /// <summary>Where the pointer meets the plane just above the felt.</summary>
        Vector3 OnTable(Vector2 point)
        {
            Ray ray = cam.ScreenPointToRay(new Vector3(point.x, point.y, 0f));
            float lift = Okey3DLayout.TileT * 2f;
            if (Mathf.Abs(ray.direction.y) < 1e-4f) return ray.origin;
            float distance = (lift - ray.origin.y) / ray.direction.y;
            return ray.origin + ray.direction * Mathf.Max(0f, distance);
        }
    }
}
