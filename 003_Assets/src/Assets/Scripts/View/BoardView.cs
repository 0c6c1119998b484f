/*
 * Runs the picking phase of a round: it draws the board with Unity's immediate-mode GUI and
 * reveals clickable items one at a time on its own. Bind subscribes to four controller events.
 * PickingStarted starts a coroutine that repeatedly takes the first clickable target, shows a
 * magnifier on it for a real-time delay set by its rarity, picks it through the controller and
 * holds before moving on. When no targets remain, or picking ends, the coroutine calls
 * CompletePicking. After DecryptionSucceeded, each picked item's scaled score adds to a running
 * total that OnGUI splits across six contribution slots. A successful red pick stores a timestamp
 * that OnGUI turns into a decaying screen shake and a flash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DecipheringMaster.Board;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 游戏界面：渲染拼图板。
    ///
    /// 开奖展示：可解锁的物品会依次高亮（放大镜搜索），按品质停留一段时间后解锁。
    /// 红品质解锁时画面抖动并短促闪光。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BoardView : MonoBehaviour
    {
        /// <summary>
        /// Divisor for every share, the number of cells in the 3x2 share grid, and the denominator
        /// shown in each "n/6" ratio.
        /// </summary>
        private const int ShareSlotCount = 6;

        /// <summary>
        /// Search delays in real seconds, one per rarity. They are waited with
        /// WaitForSecondsRealtime, so Time.timeScale does not affect them. A value of zero waits
        /// only one frame.
        /// </summary>
        [Header("品质搜索时长(秒)")]
        [SerializeField][Min(0f)] private float _whiteSearchDuration = 1.8f;
        [SerializeField][Min(0f)] private float _greenSearchDuration = 2.5f;
        [SerializeField][Min(0f)] private float _blueSearchDuration = 3.0f;
        [SerializeField][Min(0f)] private float _purpleSearchDuration = 4.0f;   // 紫
        [SerializeField][Min(0f)] private float _goldSearchDuration = 5.2f;
        [SerializeField][Min(0f)] private float _redSearchDuration = 6.5f;      // 红最慢
        /// <summary>
        /// Pause after each pick before the next search begins, so the revealed art stays visible;
        /// zero means one frame.
        /// </summary>
        [SerializeField][Min(0f)] private float _revealedHoldDuration = 0.6f;
        /// <summary>
        /// Time.unscaledTime of the last successful red pick. The value -1 means none, and OnGUI
        /// turns it into an age of float.MaxValue so neither the shake nor the flash fires.
        /// </summary>
        private float _redImpactStartedAt = -1f;

        private static readonly Color HudGreen = new Color(0.22f, 1f, 0.42f, 1f);
        private static readonly Color SettlementGold = new Color(0.98f, 0.82f, 0.28f, 1f);
        private static readonly Color SharePanelBorder = new Color(0.22f, 1f, 0.42f, 0.48f);
        private static readonly Color SharePanelBg = new Color(0.02f, 0.05f, 0.04f, 0.82f);
        /// <summary>
        /// Empty, locked and clickable colours for the normal board. The Loot* variants below
        /// replace the empty-cell colours and add a backing panel while the settlement preview is
        /// shown.
        /// </summary>
        private static readonly Color EmptyCellColor = new Color(0.06f, 0.12f, 0.18f, 0.72f);
        private static readonly Color EmptyBorderColor = new Color(0.2f, 0.34f, 0.43f, 0.82f);
        private static readonly Color LootEmptyCellColor = new Color(0.03f, 0.06f, 0.05f, 0.9f);
        private static readonly Color LootEmptyBorderColor = new Color(0.08f, 0.14f, 0.11f, 0.55f);
        private static readonly Color LootGridPanelBorder = new Color(0.14f, 0.24f, 0.18f, 0.72f);
        private static readonly Color LootGridPanelBg = new Color(0.02f, 0.04f, 0.03f, 0.42f);
        private static readonly Color LockedColor = new Color(0.15f, 0.23f, 0.3f, 0.82f);
        private static readonly Color LockedBorderColor = new Color(0.28f, 0.43f, 0.53f, 0.9f);
        private static readonly Color ClickableColor = new Color(0.08f, 0.55f, 0.75f, 0.88f);
        private static readonly Color ClickableBorderColor = new Color(0.38f, 0.92f, 1f, 1f);

        /// <summary>
        /// Set by Bind and replaced with controller.Board on each RoundStarted, so the grid drawn
        /// is the current round's board.
        /// </summary>
        private BoardGrid _board;
        private DecryptionGameController _controller;
        /// <summary>
        /// Keyed by ItemDefinition.Id. A failed Resources.Load stores null here too, so a missing
        /// image is looked up only once.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _giftTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Handle to the running reveal coroutine. Bind and OnPickingStarted stop it, and the
        /// routine clears it itself when it finishes.
        /// </summary>
        private Coroutine _autoRevealRoutine;
        /// <summary>
        /// The item currently being searched. Only this item gets the magnifier in OnGUI.
        /// </summary>
        private PlacedItem _searchingItem;
        /// <summary>
        /// Switched on by DecryptionSucceeded and off by Bind and RoundStarted. It selects the loot
        /// layout with the settlement panel and gates score accumulation in OnItemPicked.
        /// </summary>
        private bool _showSettlementPreview;
        /// <summary>
        /// Sum of the scaled scores of items picked since the last DecryptionSucceeded.
        /// </summary>
        private long _currentLootTotal;

        /// <summary>
        /// Static and created lazily. _white is the 1x1 texture that DrawRect tints through
        /// GUI.color for every flat fill.
        /// </summary>
        private static Texture2D _white;
        private static Texture2D _searchIcon;
        /// <summary>
        /// Created once in EnsureResources, because GUI.skin can only be read inside OnGUI. Their
        /// fontSize (and, for some, alignment) is overwritten on each draw call, so they act as
        /// shared scratch styles.
        /// </summary>
        private GUIStyle _glyph;
        private GUIStyle _giftName;
        private GUIStyle _value;
        private GUIStyle _settlementTitle;
        private GUIStyle _settlementSubtitle;
        private GUIStyle _settlementTotal;
        private GUIStyle _shareName;
        private GUIStyle _shareRatio;
        private GUIStyle _shareCoins;
        private GUIStyle _sharePanelTitle;

        /// <summary>
        /// Detaches from the previous controller, stops its reveal routine and search sound, resets
        /// the settlement state, then attaches to the new one. Unsubscribing first means binding
        /// the same controller twice does not double the handlers. A null controller leaves the
        /// view detached, and OnGUI then draws nothing.
        /// </summary>
        public void Bind(DecryptionGameController controller, BoardGrid board)
        {
            if (_controller != null)
            {
                _controller.PickingStarted -= OnPickingStarted;
                _controller.DecryptionSucceeded -= OnDecryptionSucceeded;
                _controller.ItemPicked -= OnItemPicked;
                _controller.RoundStarted -= OnRoundStarted;
            }

            // Stopping the routine here skips its tail, so CompletePicking is never called on the
            // controller being replaced.
            if (_autoRevealRoutine != null)
            {
                StopCoroutine(_autoRevealRoutine);
                _autoRevealRoutine = null;
            }
            StopSearchSound();
            _searchingItem = null;

            _controller = controller;
            _board = board;
            _showSettlementPreview = false;
            _currentLootTotal = 0;

            if (_controller != null)
            {
                _controller.PickingStarted += OnPickingStarted;
                _controller.DecryptionSucceeded += OnDecryptionSucceeded;
                _controller.ItemPicked += OnItemPicked;
                _controller.RoundStarted += OnRoundStarted;
            }
        }

        /// <summary>
        /// The round argument is unused; only the board reference and the settlement state are
        /// refreshed.
        /// </summary>
        private void OnRoundStarted(RoundInfo _)
        {
            if (_controller != null)
                _board = _controller.Board;
            _showSettlementPreview = false;
            _currentLootTotal = 0;
        }

        /// <summary>
        /// Starts a fresh loot total at zero. The ItemPicked events that follow fill it in.
        /// </summary>
        private void OnDecryptionSucceeded(int position, DecipheringMaster.Messaging.LiveMessage winner, Action __)
        {
            _currentLootTotal = 0;
            _showSettlementPreview = true;
        }

        /// <summary>
        /// Scores count only in settlement mode. Example: score 120 with ItemValueMultiplier 1.5
        /// adds 180.
        /// </summary>
        private void OnItemPicked(PlacedItem item, DecipheringMaster.Messaging.LiveMessage _)
        {
            if (!_showSettlementPreview || item == null)
                return;
            _currentLootTotal += ScaleItemScore(item.Score);
        }

        /// <summary>
        /// Any earlier routine is stopped first, so only one reveal sequence drives the controller
        /// and the old one never reaches its CompletePicking tail.
        /// </summary>
        private void OnPickingStarted(int _)
        {
            if (_autoRevealRoutine != null)
                StopCoroutine(_autoRevealRoutine);

            StopSearchSound();
            _autoRevealRoutine = StartCoroutine(RevealRewardsInOrder(_controller));
        }

        private void StopSearchSound()
        {
            // With no audio player instance the call is skipped.
            GameAudioPlayer.Instance?.StopSearchSequence();
        }

        /// <summary>
        /// Each pass re-reads the clickable targets, searches the first one, picks it, then holds.
        /// The loop ends when there are no targets, when picking stops, or when another controller
        /// has been bound. The tail then stops the sound and, only if this controller is still
        /// bound, calls CompletePicking.
        /// </summary>
        private IEnumerator RevealRewardsInOrder(DecryptionGameController controller)
        {
            while (controller != null && controller == _controller && controller.IsPicking)
            {
                // Queried again every pass, because each pick changes which items are clickable.
                IReadOnlyList<PlacedItem> candidates = controller.GetClickableTargets();
                if (candidates.Count == 0)
                    break;

                PlacedItem item = candidates[0];
                // Rarity is captured before the pick, and this same value chooses both the delay
                // and whether the red impact fires.
                ItemRarity rarity = item.SearchRarity;
                _searchingItem = item;

                float duration = SearchDuration(rarity);
                if (duration > 0f)
                    yield return new WaitForSecondsRealtime(duration);
                else
                    yield return null;

                // Checked again after the wait, because Bind or the end of picking may have
                // happened while waiting.
                if (controller == null || controller != _controller || !controller.IsPicking)
                    break;

                // Cleared before the pick so the magnifier is gone on the frame the item reveals.
                // A failed pick still goes through the hold before the next pass.
                _searchingItem = null;
                if (controller.PickItem(item, false))
                {
                    GameAudioPlayer.Instance?.PlaySearchSequence(0f);
                    if (rarity == ItemRarity.Red)
                        _redImpactStartedAt = Time.unscaledTime;
                }

                if (_revealedHoldDuration > 0f)
                    yield return new WaitForSecondsRealtime(_revealedHoldDuration);
                else
                    yield return null;
            }

            // Reached both through break and through the loop condition failing, so clean-up and
            // completion run on every exit that is not a StopCoroutine.
            StopSearchSound();
            _searchingItem = null;
            if (controller != null && controller == _controller)
                controller.CompletePicking();
            _autoRevealRoutine = null;
        }

        /// <summary>
        /// A rarity not listed in the cases falls back to white's duration.
        /// </summary>
        private float SearchDuration(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.White: return _whiteSearchDuration;
                case ItemRarity.Green: return _greenSearchDuration;
                case ItemRarity.Blue: return _blueSearchDuration;
                case ItemRarity.Purple: return _purpleSearchDuration;
                case ItemRarity.Gold: return _goldSearchDuration;
                case ItemRarity.Red: return _redSearchDuration;
                default: return _whiteSearchDuration;
            }
        }

        /// <summary>
        /// Removes the four handlers so the controller no longer calls into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_controller != null)
            {
                _controller.PickingStarted -= OnPickingStarted;
                _controller.DecryptionSucceeded -= OnDecryptionSucceeded;
                _controller.ItemPicked -= OnItemPicked;
                _controller.RoundStarted -= OnRoundStarted;
            }
        }

        /// <summary>
        /// Draws only while a board and controller are bound and the controller is picking. For
        /// 0.45 s after a red pick, the whole board is offset through GUI.matrix by a shake whose
        /// amplitude falls linearly from 10 px. Example: at age 0.225 s, decay is 0.5, so x moves
        /// up to 5 px and y up to 3.5 px.
        /// </summary>
        private void OnGUI()
        {
            GUI.depth = 0;
            if (_board == null || _controller == null)
                return;
            if (!_controller.IsPicking)
                return;

            EnsureResources();

            // The original matrix is restored before the flash is drawn, so the flash covers the
            // screen without the shake offset.
            Matrix4x4 savedMatrix = GUI.matrix;

            float impactAge = _redImpactStartedAt < 0
                ? float.MaxValue
                : Time.unscaledTime - _redImpactStartedAt;
            if (impactAge < 0.45f)
            {
                float decay = 1f - impactAge / 0.45f;
                float shakeAmp = 10f * decay;
                float shakeX = Mathf.Sin(impactAge * 113f) * shakeAmp;
                float shakeY = Mathf.Cos(impactAge * 97f) * shakeAmp * 0.7f;
                GUI.matrix = Matrix4x4.Translate(new Vector3(shakeX, shakeY, 0)) * savedMatrix;
            }

            // Copied into a set so the per-item test below is a hash lookup rather than a list
            // scan.
            var clickable = new HashSet<PlacedItem>();
            foreach (PlacedItem t in _controller.GetClickableTargets())
                clickable.Add(t);

            Rect area;
            if (_showSettlementPreview)
            {
                DrawSettlementPreview(PortraitLayout.SettlementPreviewArea(), _currentLootTotal);
                area = PortraitLayout.LootSearchArea();
            }
            else
            {
                area = PortraitLayout.BoardArea();
            }

            // Cell size comes from the board's larger dimension so the grid fits, and the grid is
            // centred in the area. Example: a 600x500 area with a 6x5 board gives dim 6, cell =
            // floor(500/6) = 83, grid 498x415 and offsets 51 and 42.5. The gap is 3.5% of a cell,
            // clamped to 2..5 px, so 2.905 here.
            int cols = _board.Width;
            int rows = _board.Height;
            int dim = Mathf.Max(cols, rows);
            float cell = Mathf.Floor(Mathf.Min(area.width, area.height) / dim);
            // Keeps cells at least one pixel wide when the area is tiny or empty.
            if (cell < 1f) cell = 1f;
            float gridW = cell * cols;
            float gridH = cell * rows;
            float ox = area.x + (area.width - gridW) * 0.5f;
            float oy = area.y + (area.height - gridH) * 0.5f;
            float gap = Mathf.Clamp(cell * 0.035f, 2f, 5f);

            if (_showSettlementPreview)
            {
                const float panelPad = 5f;
                DrawBorderedPanel(
                    new Rect(ox - panelPad, oy - panelPad, gridW + panelPad * 2f, gridH + panelPad * 2f),
                    LootGridPanelBorder,
                    LootGridPanelBg);
            }

            Color emptyFill = _showSettlementPreview ? LootEmptyCellColor : EmptyCellColor;
            Color emptyBorder = _showSettlementPreview ? LootEmptyBorderColor : EmptyBorderColor;
            // Every grid position gets an empty cell first, and items are painted over it
            // afterwards.
            for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                DrawCell(new Rect(ox + x * cell, oy + y * cell, cell - gap, cell - gap),
                    emptyFill, emptyBorder, 1f);

            // Revealed items with a definition get art. Unrevealed clickable items get one
            // highlighted rect over their whole footprint. Everything else, including a revealed
            // item whose definition lookup fails, is drawn as locked cells.
            foreach (PlacedItem placed in _board.Items)
            {
                // The rect spans the item's full footprint less one gap, so items larger than one
                // cell draw as a single block.
                var rect = new Rect(
                    ox + placed.Origin.X * cell,
                    oy + placed.Origin.Y * cell,
                    placed.Size.Width * cell - gap,
                    placed.Size.Height * cell - gap);

                bool revealed = placed.IsRevealed;
                bool isClickable = !revealed && clickable.Contains(placed);

                if (revealed && placed.TryGetDefinition(out ItemDefinition def))
                {
                    DrawReveal(rect, placed, def, cell);
                }
                else if (isClickable)
                {
                    DrawCell(rect, ClickableColor, ClickableBorderColor, 3f);
                    if (placed == _searchingItem)
                        DrawSearchMagnifier(rect);
                }
                else
                {
                    // Drawn cell by cell from OccupiedCells, so only the cells the item actually
                    // covers are filled.
                    DrawItemCells(placed, ox, oy, cell, gap, LockedColor, LockedBorderColor, 1f);
                }
            }
            GUI.matrix = savedMatrix;

            DrawRedImpactFlash(impactAge);
        }

        /// <summary>
        /// The icon is 44% of the item's smaller side, clamped to 26..76 px. It then pulses ±6% and
        /// bobs vertically by up to 5% of its size. Example: a 100x80 item gives a base size of
        /// 35.2 px.
        /// </summary>
        private static void DrawSearchMagnifier(Rect itemRect)
        {
            EnsureSearchIcon();
            if (_searchIcon == null)
                return;

            float size = Mathf.Clamp(Mathf.Min(itemRect.width, itemRect.height) * 0.44f, 26f, 76f);
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 7f) * 0.06f;
            size *= pulse;

            float hoverBob = Mathf.Sin(Time.unscaledTime * 5.5f) * size * 0.05f;
            var iconRect = new Rect(
                itemRect.center.x - size * 0.5f,
                itemRect.center.y - size * 0.5f + hoverBob,
                size,
                size);

            Color prev = GUI.color;
            GUI.color = new Color(0.92f, 0.99f, 1f, 0.96f);
            GUI.DrawTexture(iconRect, _searchIcon, ScaleMode.ScaleToFit, true);
            GUI.color = prev;
        }

        /// <summary>从 Resources 懒加载并缓存放大镜贴图（放 Assets/Resources/search_magnifying_glass.png）。</summary>
        private static void EnsureSearchIcon()
        {
            if (_searchIcon != null)
                return;
            _searchIcon = Resources.Load<Texture2D>("search_magnifying_glass");
        }

        /// <summary>
        /// Title, subtitle and total are stacked from the top. Each height is a clamped fraction of
        /// the area, and each font size is derived from its height. The remaining space holds a
        /// panel with a 3x2 grid of share cells. Example: for an area 200 px high, the title is
        /// clamp(40, 26, 40) = 40 px with font clamp(22, 20, 30) = 22.
        /// </summary>
        private void DrawSettlementPreview(Rect area, long totalValue)
        {
            float y = area.y;
            float titleH = Mathf.Clamp(area.height * 0.2f, 26f, 40f);
            _settlementTitle.fontSize = Mathf.Clamp((int)(titleH * 0.56f), 20, 30);
            DrawShadowedLabel(new Rect(area.x, y, area.width, titleH), "恭喜成功破译！", _settlementTitle);
            y += titleH;

            float subH = Mathf.Clamp(area.height * 0.12f, 14f, 22f);
            _settlementSubtitle.fontSize = Mathf.Clamp((int)(subH * 0.66f), 11, 16);
            DrawShadowedLabel(new Rect(area.x, y, area.width, subH), "按 6 个解锁位贡献比例分钱", _settlementSubtitle);
            y += subH;

            float totalH = Mathf.Clamp(area.height * 0.13f, 16f, 24f);
            _settlementTotal.fontSize = Mathf.Clamp((int)(totalH * 0.6f), 13, 20);
            DrawShadowedLabel(new Rect(area.x, y, area.width, totalH),
                "本次可分价值: " + FormatHafuCoins(totalValue), _settlementTotal);
            y += totalH + 4f;

            // Clamped at zero so a short area produces an empty panel rather than a negative
            // height.
            float panelH = Mathf.Max(0f, area.yMax - y);
            var panelRect = new Rect(area.x, y, area.width, panelH);
            DrawBorderedPanel(panelRect, SharePanelBorder, SharePanelBg);

            const float inset = 6f;
            var inner = new Rect(
                panelRect.x + inset,
                panelRect.y + inset,
                panelRect.width - inset * 2f,
                panelRect.height - inset * 2f);

            float panelTitleH = Mathf.Clamp(inner.height * 0.14f, 12f, 18f);
            _sharePanelTitle.fontSize = Mathf.Max(9, (int)(panelTitleH * 0.78f));
            DrawLabel(new Rect(inner.x, inner.y, inner.width * 0.45f, panelTitleH),
                "分账预览", _sharePanelTitle, HudGreen * 0.85f);

            Rect grid = new Rect(inner.x, inner.y + panelTitleH + 2f, inner.width, inner.height - panelTitleH - 2f);

            const float gap = 4f;
            // Three columns share two gaps, and two rows share one gap.
            float cellW = (grid.width - gap * 2f) / 3f;
            float cellH = (grid.height - gap * 1f) / 2f;

            IReadOnlyList<ContributionEntry> entries = _controller.CurrentContributions;
            // All six cells are always drawn. Indices past the end of CurrentContributions show a
            // placeholder with zero slots and zero share.
            for (int i = 0; i < ShareSlotCount; i++)
            {
                int col = i % 3;
                int row = i / 3;
                var cell = new Rect(grid.x + col * (cellW + gap), grid.y + row * (cellH + gap), cellW, cellH);

                bool hasEntry = i < entries.Count;
                int slots = hasEntry ? entries[i].SlotsCracked : 0;
                long share = ComputeShare(totalValue, slots);
                string name = hasEntry ? Truncate(entries[i].UserName, 5) : "—";
                string avatarUserId = hasEntry ? entries[i].UserId : null;
                DrawShareGridCell(cell, avatarUserId, name, slots, share, hasEntry);
            }
        }

        /// <summary>
        /// The square avatar sits on the left, with side min(72% of height, 22% of width, 34 px).
        /// The name is stacked above the coins, and the slot ratio fills the right 22%. Placeholder
        /// cells use the fallback avatar.
        /// </summary>
        private void DrawShareGridCell(Rect cell, string userId, string userName, int slots, long share, bool hasEntry)
        {
            float avatarSize = Mathf.Min(cell.height * 0.72f, cell.width * 0.22f, 34f);
            var avatarRect = new Rect(cell.x, cell.y + (cell.height - avatarSize) * 0.5f, avatarSize, avatarSize);
            Texture avatar = hasEntry
                ? AvatarTextureProvider.Get(userId, userName)
                : AvatarTextureProvider.GetFallback();
            Color prev = GUI.color;
            // GUI.color is reset to white so the avatar is drawn untinted, then the previous
            // colour is restored.
            GUI.color = Color.white;
            GUI.DrawTexture(avatarRect, avatar, ScaleMode.StretchToFill, true);
            GUI.color = prev;

            float textX = avatarRect.xMax + 6f;
            float ratioW = cell.width * 0.22f;
            float textW = cell.xMax - textX - ratioW - 2f;

            _shareName.fontSize = Mathf.Max(10, (int)(cell.height * 0.30f));
            DrawLabel(new Rect(textX, cell.y + cell.height * 0.16f, textW, cell.height * 0.34f),
                userName, _shareName, Color.white);

            _shareCoins.fontSize = Mathf.Max(9, (int)(cell.height * 0.26f));
            DrawLabel(new Rect(textX, cell.y + cell.height * 0.48f, textW, cell.height * 0.34f),
                FormatHafuCoins(share), _shareCoins, SettlementGold);

            _shareRatio.fontSize = Mathf.Max(9, (int)(cell.height * 0.28f));
            DrawLabel(new Rect(cell.xMax - ratioW, cell.y + cell.height * 0.18f, ratioW, cell.height * 0.34f),
                hasEntry ? $"{slots}/{ShareSlotCount}" : "0/6", _shareRatio, HudGreen);
        }

        /// <summary>
        /// The full rect is filled with the border colour, then an inner rect inset by 1.5 px is
        /// filled over it.
        /// </summary>
        private static void DrawBorderedPanel(Rect rect, Color border, Color fill)
        {
            DrawRect(rect, border);
            float bw = 1.5f;
            DrawRect(new Rect(rect.x + bw, rect.y + bw, rect.width - bw * 2f, rect.height - bw * 2f), fill);
        }

        /// <summary>
        /// Multiplying before dividing keeps precision, and integer division drops remainders.
        /// Example: a total of 1000 gives 4000/6 = 666 for four slots and 2000/6 = 333 for two.
        /// </summary>
        private static long ComputeShare(long totalValue, int slotsCracked)
        {
            if (totalValue <= 0 || slotsCracked <= 0)
                return 0;

            return totalValue * slotsCracked / ShareSlotCount;
        }

        /// <summary>
        /// A negative multiplier is treated as zero. Rounding goes away from zero, so a score of 25
        /// with multiplier 1.5 becomes 38.
        /// </summary>
        private static int ScaleItemScore(int score)
        {
            float m = Mathf.Max(0f, GameSettings.ItemValueMultiplier);
            return (int)Math.Round(score * m, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Values from 10000 up are shown in units of 万 with at most one decimal, so 12345 becomes
        /// "1.2万" and 150000 becomes "15万". Smaller values get invariant thousands separators, so
        /// 9999 becomes "9,999".
        /// </summary>
        private static string FormatHafuCoins(long value)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (value >= 10000L)
                return (value / 10000f).ToString("0.#", ci) + "万";
            return value.ToString("N0", ci);
        }

        /// <summary>
        /// Null or empty gives a dash. Longer strings are cut to max UTF-16 chars plus an ellipsis,
        /// so "abcdefg" with max 5 becomes "abcde…".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
                return "—";
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        /// <summary>
        /// The style's text colour is set only for this call and then restored, because the styles
        /// are shared.
        /// </summary>
        private static void DrawLabel(Rect rect, string text, GUIStyle style, Color color)
        {
            Color prev = style.normal.textColor;
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            style.normal.textColor = prev;
        }

        /// <summary>
        /// The near-black copy is drawn 2 px down and right first, then the text in the style's own
        /// colour is drawn over it.
        /// </summary>
        private void DrawShadowedLabel(Rect rect, string text, GUIStyle style)
        {
            Color prev = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, style);
            style.normal.textColor = prev;
            GUI.Label(rect, text, style);
        }

        /// <summary>红品质解锁后的短促白闪。</summary>
        private static void DrawRedImpactFlash(float impactAge)
        {
            // Lasts 0.55 s, longer than the shake, with alpha falling off quadratically from 0.72.
            // Example: at age 0.275 s, t is 0.5 and alpha is 0.18.
            const float pulseDuration = 0.55f;
            if (impactAge >= pulseDuration)
                return;

            float t = 1f - impactAge / pulseDuration;
            float alpha = t * t * 0.72f;
            DrawRect(new Rect(0, 0, Screen.width, Screen.height), new Color(1f, 0.92f, 0.82f, alpha));
        }

        private static void DrawItemCells(PlacedItem item, float ox, float oy, float cell, float gap,
            Color fill, Color border, float borderWidth)
        {
            foreach (Coord c in item.OccupiedCells)
            {
                var rect = new Rect(ox + c.X * cell, oy + c.Y * cell, cell - gap, cell - gap);
                DrawCell(rect, fill, border, borderWidth);
            }
        }

        /// <summary>
        /// The inset is capped at a quarter of the smaller side so tiny rects still show fill.
        /// Example: an 8x8 rect with border width 3 gets an inset of 2.
        /// </summary>
        private static void DrawCell(Rect rect, Color fill, Color border, float borderWidth)
        {
            DrawRect(rect, border);
            float inset = Mathf.Min(borderWidth, Mathf.Min(rect.width, rect.height) * 0.25f);
            DrawRect(new Rect(rect.x + inset, rect.y + inset, rect.width - inset * 2f, rect.height - inset * 2f), fill);
        }

        /// <summary>已开奖方块：品质底色上显示贴图（无贴图时显示首字），顶部渐变条显示价值，底部显示名称。</summary>
        private void DrawReveal(Rect rect, PlacedItem item, ItemDefinition def, float cell)
        {
            Color fill = RarityColor(def.Rarity);
            // The border uses the rarity colour darkened to 72%.
            DrawCell(rect, fill, Darken(fill, 0.72f), 1.5f);

            var pad = 2f;
            var art = new Rect(rect.x + pad, rect.y + pad, rect.width - pad * 2f, rect.height - pad * 2f);
            float minDim = Mathf.Min(art.width, art.height);

            // Without a texture, the first character of the display name is drawn in its place.
            Texture2D giftTex = GetGiftTexture(def);
            if (giftTex != null)
            {
                Color prevColor = GUI.color;
                GUI.color = Color.white;
                GUI.DrawTexture(art, giftTex, ScaleMode.ScaleToFit, true);
                GUI.color = prevColor;
            }
            else
            {
                _glyph.fontSize = Mathf.Max(14, (int)(minDim * 0.42f));
                DrawLabel(art, Glyph(def.DisplayName), _glyph, Color.white);
            }

            float footerH = Mathf.Clamp(art.height * 0.36f, 16f, 34f);
            // The bottom band darkens from alpha 0 to 0.62 behind the name, and the top band fades
            // from 0.34 to 0 behind the value.
            DrawVerticalGradient(new Rect(art.x, art.yMax - footerH, art.width, footerH), 0f, 0.62f);

            const float textPad = 5f;
            float topStripH = Mathf.Clamp(art.height * 0.28f, 18f, 36f);
            DrawVerticalGradient(new Rect(art.x, art.y, art.width, topStripH), 0.34f, 0f);

            string valueText = FormatHafuCoins(ScaleItemScore(item.Score));
            // The largest value font is 13% of the art's smaller side, but never below 7.
            int maxValueFont = Mathf.Max(7, (int)(minDim * 0.13f));
            _value.fontSize = FitFontSizeInRect(_value, valueText,
                art.width - textPad * 2f, topStripH - textPad, 7, maxValueFont);
            Vector2 valueSize = _value.CalcSize(new GUIContent(valueText));
            float valueWidth = valueSize.x + 6f;
            float valueHeight = valueSize.y + 4f;
            // The value rect is sized from the measured text and anchored to the top-right corner
            // inside the padding.
            var valueTopRight = new Rect(art.xMax - textPad - valueWidth, art.y + 3f, valueWidth, valueHeight);
            _value.alignment = TextAnchor.UpperLeft;
            DrawLabel(valueTopRight, valueText, _value, Color.white);

            string displayName = string.IsNullOrEmpty(def.DisplayName) ? "?" : def.DisplayName;
            var namePosition = new Rect(
                art.x + 3f,
                art.yMax - footerH + 1f,
                art.width - 6f,
                footerH - 2f);
            int maxNameFont = Mathf.Max(8, (int)(minDim * 0.14f));
            // The name may wrap onto several lines, so it is fitted by wrapped height rather than
            // by single-line width.
            _giftName.fontSize = FitFontSizeWrapped(_giftName, displayName,
                namePosition.width, namePosition.height, 7, maxNameFont);
            _giftName.alignment = TextAnchor.LowerCenter;
            _giftName.wordWrap = true;
            DrawLabel(namePosition, displayName, _giftName, Color.white);
        }

        /// <summary>
        /// Steps the font size down from maxSize and returns the first size whose single-line size
        /// fits both limits, or minSize if none does. Empty text returns minSize without touching
        /// the style. If maxSize is below minSize it is raised to match.
        /// </summary>
        private static int FitFontSizeInRect(GUIStyle style, string text, float maxWidth, float maxHeight,
            int minSize, int maxSize)
        {
            if (string.IsNullOrEmpty(text))
                return minSize;

            maxSize = Mathf.Max(minSize, maxSize);
            var content = new GUIContent(text);
            for (int size = maxSize; size >= minSize; size--)
            {
                style.fontSize = size;
                Vector2 measured = style.CalcSize(content);
                if (measured.x <= maxWidth && measured.y <= maxHeight)
                    return size;
            }

            return minSize;
        }

        /// <summary>
        /// Like FitFontSizeInRect, but it measures wrapped height at the given width. The 0.5 px
        /// tolerance absorbs rounding in CalcHeight.
        /// </summary>
        private static int FitFontSizeWrapped(GUIStyle style, string text, float maxWidth, float maxHeight,
            int minSize, int maxSize)
        {
            if (string.IsNullOrEmpty(text))
                return minSize;

            maxSize = Mathf.Max(minSize, maxSize);
            var content = new GUIContent(text);
            for (int size = maxSize; size >= minSize; size--)
            {
                style.fontSize = size;
                float measuredHeight = style.CalcHeight(content, maxWidth);
                if (measuredHeight <= maxHeight + 0.5f)
                    return size;
            }

            return minSize;
        }

        /// <summary>矩形内由上到下的黑色渐变条（OnGUI 无原生 Shader 渐变，用多条色带近似）。</summary>
        private static void DrawVerticalGradient(Rect rect, float alphaTop, float alphaBottom, int steps = 10)
        {
            if (rect.width <= 0 || rect.height <= 0)
                return;

            steps = Mathf.Max(2, steps);
            float stripH = rect.height / steps;
            for (int i = 0; i < steps; i++)
            {
                float u = i / (steps - 1f);
                float alpha = Mathf.Lerp(alphaTop, alphaBottom, u);
                DrawRect(new Rect(rect.x, rect.y + i * stripH, rect.width, Mathf.Ceil(stripH) + 0.5f),
                    new Color(0f, 0f, 0f, alpha));
            }
        }

        /// <summary>
        /// Scales only RGB and keeps alpha.
        /// </summary>
        private static Color Darken(Color c, float factor)
        {
            return new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        }

        /// <summary>
        /// Items without an image path return null and are not cached. All others are loaded once
        /// per definition Id.
        /// </summary>
        private Texture2D GetGiftTexture(ItemDefinition def)
        {
            if (string.IsNullOrEmpty(def.ImageResourcePath))
                return null;

            if (_giftTextures.TryGetValue(def.Id, out Texture2D cached))
                return cached;

            Texture2D tex = Resources.Load<Texture2D>(def.ImageResourcePath);
            _giftTextures.Add(def.Id, tex);
            return tex;
        }

        /// <summary>
        /// Takes the first UTF-16 char, or "?" for an empty name.
        /// </summary>
        private static string Glyph(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
                return "?";
            return displayName.Substring(0, 1);
        }

        /// <summary>
        /// White and any unlisted rarity share the light grey default.
        /// </summary>
        private static Color RarityColor(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.Green: return new Color(0.32f, 0.78f, 0.42f);
                case ItemRarity.Blue: return new Color(0.28f, 0.62f, 0.95f);
                case ItemRarity.Purple: return new Color(0.64f, 0.38f, 0.92f);
                case ItemRarity.Gold: return new Color(0.96f, 0.66f, 0.16f);
                case ItemRarity.Red: return new Color(0.92f, 0.20f, 0.22f);
                default: return new Color(0.82f, 0.85f, 0.90f);
            }
        }

        /// <summary>
        /// Clears the background of every state so the label draws no box behind the text. Only the
        /// glyph, name and value styles use this.
        /// </summary>
        private static void StripLabelBackground(GUIStyle style)
        {
            style.normal.background = null;
            style.hover.background = null;
            style.active.background = null;
            style.focused.background = null;
            style.onNormal.background = null;
            style.onHover.background = null;
            style.onActive.background = null;
            style.onFocused.background = null;
        }

        /// <summary>
        /// Called on every OnGUI pass, and each resource is created only while its field is null.
        /// _white is static, so it is shared by every BoardView instance.
        /// </summary>
        private void EnsureResources()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }

            if (_glyph == null)
            {
                _glyph = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _glyph.normal.textColor = Color.white;
                StripLabelBackground(_glyph);
            }

            if (_giftName == null)
            {
                _giftName = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
                _giftName.normal.textColor = Color.white;
                StripLabelBackground(_giftName);
            }

            if (_value == null)
            {
                _value = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold
                };
                // Overflow clipping lets the value text draw past its rect instead of being cut
                // off.
                _value.clipping = TextClipping.Overflow;
                StripLabelBackground(_value);
            }

            if (_settlementTitle == null)
            {
                _settlementTitle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _settlementTitle.normal.textColor = new Color(0.25f, 1f, 0.38f);
            }

            if (_settlementSubtitle == null)
            {
                _settlementSubtitle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _settlementSubtitle.normal.textColor = new Color(0.92f, 0.96f, 0.98f, 1f);
            }

            if (_settlementTotal == null)
            {
                _settlementTotal = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _settlementTotal.normal.textColor = SettlementGold;
            }

            if (_shareName == null)
            {
                _shareName = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold
                };
            }

            if (_shareRatio == null)
            {
                _shareRatio = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontStyle = FontStyle.Bold
                };
            }

            if (_shareCoins == null)
            {
                _shareCoins = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold
                };
            }

            if (_sharePanelTitle == null)
            {
                _sharePanelTitle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold
                };
            }
        }

        /// <summary>
        /// Fills the rect by tinting the shared white texture with GUI.color, then restores the
        /// previous colour.
        /// </summary>
        private static void DrawRect(Rect r, Color color)
        {
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }
    }
}
