/*
 * Plays a timed crate-unboxing sequence in Unity's immediate-mode GUI after a bound controller
 * raises UnboxingStarted. OnUnboxingStarted resets all per-run fields and starts the single
 * UnboxSequence coroutine. That coroutine opens the crate, asks the controller to reveal loot
 * items one by one, scrolls the settlement total, and then reports completion back to the
 * controller. OnGUI reads the fields the coroutine writes and redraws the crate, item grid and
 * total bar each frame while _active is set. All timing uses unscaled or realtime waits, so
 * Time.timeScale does not change the pace.
 */
using System.Collections;
using System.Globalization;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// Unboxing presentation. Driven by DecryptionGameController.UnboxingStarted.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UnboxingView : MonoBehaviour
    {
        /// <summary>
        /// Assigned to GUI.depth each OnGUI call; in Unity, GUI drawn with a lower depth value
        /// appears above this view.
        /// </summary>
        private const int GuiDepth = 50;
        private static readonly Color HudGreen = new(0.22f, 1f, 0.42f, 1f);
        private static readonly Color CrateMetal = new(0.12f, 0.16f, 0.13f, 0.95f);

        private DecryptionGameController _controller;
        private Coroutine _sequence;
        private bool _active;
        /// <summary>
        /// Seconds spent in the crate-open phase; DrawCrate maps it onto the lid angle.
        /// </summary>
        private float _crateAge;
        private bool _crateOpen;
        /// <summary>
        /// Number of loot items the grid draws; it rises only after the controller accepts a
        /// reveal.
        /// </summary>
        private int _displayedLootCount;
        private int _runningTotal;
        private int _targetTotal;
        private float _settlementAge;
        /// <summary>
        /// Stays zero until the settlement scroll produces a positive value, and DrawTotalValue
        /// uses that zero to keep showing the running tally instead.
        /// </summary>
        private long _settlementDisplayValue;
        private long _settlementTargetValue;
        private UnboxLootGenerator.UnboxResult _loot;
        private const int GridCols = 4;
        private const float CrateOpenDuration = 1.6f;
        private const float ItemDropInterval = 0.55f;
        private const float SettlementScrollDuration = 2.5f;

        private GUIStyle _titleStyle;
        private GUIStyle _valueStyle;
        private GUIStyle _itemNameStyle;
        /// <summary>
        /// Shared by every instance and created lazily; tinting this one white pixel with GUI.color
        /// draws each solid rectangle.
        /// </summary>
        private static Texture2D _white;

        public void Bind(DecryptionGameController controller)
        {
            // Unbinding first drops any handler on an earlier controller and stops its sequence,
            // so a rebind never runs two sequences.
            Unbind();
            _controller = controller;
            // A null controller leaves the view unbound and inactive.
            if (_controller == null) return;
            _controller.UnboxingStarted += OnUnboxingStarted;
        }

        private void Unbind()
        {
            if (_sequence != null)
            {
                StopCoroutine(_sequence);
                _sequence = null;
            }

            if (_controller != null)
            {
                _controller.UnboxingStarted -= OnUnboxingStarted;
            }

            _controller = null;
            _active = false;
        }

        private void OnDestroy() => Unbind();

        private void OnUnboxingStarted(UnboxInfo info)
        {
            // Restarting mid-sequence stops the old coroutine so two coroutines never advance the
            // same fields.
            if (_sequence != null) StopCoroutine(_sequence);
            _loot = info.Loot;
            _targetTotal = info.Loot.TotalValue;
            _runningTotal = 0;
            _displayedLootCount = 0;
            _crateAge = 0f;
            _crateOpen = false;
            _settlementAge = 0f;
            _settlementDisplayValue = 0;
            _settlementTargetValue = 0;
            _active = true;
            _sequence = StartCoroutine(UnboxSequence());
        }

        private IEnumerator UnboxSequence()
        {
            // Phase 1: crate open animation (~1.6s)
            while (_crateAge < CrateOpenDuration)
            {
                // Unscaled time keeps the lid animating when the game's time scale is zero or
                // changed.
                _crateAge += Time.unscaledDeltaTime;
                yield return null;
            }
            _crateOpen = true;

            // Phase 2: items drop one by one
            if (_loot.Items != null)
            {
                for (var i = 0; i < _loot.Items.Count; i++)
                {
                    // The wait comes before each reveal, so the first item appears 0.55s after the
                    // lid opens and n items take n × 0.55s.
                    yield return new WaitForSecondsRealtime(ItemDropInterval);
                    // Only an accepted reveal updates the grid count and running total; a refused
                    // index is skipped and the loop goes on.
                    if (_controller != null && _controller.TryRevealNextLootItem())
                    {
                        _displayedLootCount = i + 1;
                        _runningTotal += _loot.Items[i].Value;
                    }
                }
            }

            // Phase 3: settlement scroll (~2.5s)
            yield return new WaitForSecondsRealtime(0.6f);
            // The settlement scrolls to the loot's TotalValue from UnboxingStarted, not to the
            // summed running total.
            _settlementTargetValue = _targetTotal;
            _settlementAge = 0f;
            while (_settlementAge < SettlementScrollDuration)
            {
                _settlementAge += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(_settlementAge / SettlementScrollDuration);
                // Smoothstep
                t = t * t * (3f - 2f * t);
                _settlementDisplayValue = (long)(_settlementTargetValue * t);
                yield return null;
            }
            // Snapping afterwards guarantees the exact target even if the float product truncated
            // low in the cast.
            _settlementDisplayValue = _settlementTargetValue;

            // Phase 4: brief pause on settlement, then notify completion
            yield return new WaitForSecondsRealtime(1.2f);
            // Hiding before notifying means the GUI is already gone if the controller reacts at
            // once; the handle is cleared last.
            _active = false;
            _controller?.NotifyUnboxingPresentationComplete();
            _sequence = null;
        }

        private void OnGUI()
        {
            if (!_active || _controller == null) return;
            GUI.depth = GuiDepth;
            EnsureResources();

            // The layout stacks the crate in the top 35% of the middle half, the grid from 38% for
            // 52%, and the total bar in the bottom 12%.
            var area = PortraitLayout.DecryptionFeedArea();
            DrawCrate(new Rect(area.x + area.width * 0.25f, area.y, area.width * 0.5f, area.height * 0.35f));
            DrawBackpackGrid(area);
            DrawTotalValue(area);
        }

        private void DrawCrate(Rect rect)
        {
            var t = Mathf.Clamp01(_crateAge / CrateOpenDuration);
            // Lid tilts open (rotation 0 -> -75 degrees)
            var rotation = _crateOpen ? -75f : Mathf.Lerp(0f, -75f, t);
            DrawColorRect(rect, CrateMetal);
            // Glow border
            DrawColorRect(new Rect(rect.x, rect.y, rect.width, 3f), HudGreen * 0.6f);

            // Crate lid (rotated around hinge at its bottom-left)
            var lidRect = new Rect(rect.x, rect.y, rect.width, rect.height * 0.35f);
            // The matrix is saved and restored so the rotation affects only the lid and not the
            // later labels.
            var saved = GUI.matrix;
            // The pivot is the lid's bottom-left corner, where it meets the crate body.
            GUIUtility.RotateAroundPivot(rotation, new Vector2(rect.x, rect.y + rect.height * 0.35f));
            DrawColorRect(lidRect, CrateMetal * 1.2f);
            GUI.matrix = saved;

            if (_crateOpen)
            {
                // Font size follows the crate height but never drops below 14.
                _titleStyle.fontSize = Mathf.Max(14, (int)(rect.height * 0.18f));
                DrawLabel(new Rect(rect.x, rect.yMax + 8f, rect.width, rect.height * 0.2f),
                    TierLabel(_loot.Tier), _titleStyle, HudGreen);
            }
        }

        private void DrawBackpackGrid(Rect area)
        {
            var gridTop = area.y + area.height * 0.38f;
            var gridHeight = area.height * 0.52f;
            var pad = 6f;
            // Four columns share five gaps: an area 400 wide gives (400 - 30) / 4 = 92.5 per cell.
            var itemW = (area.width - pad * 5f) / GridCols;
            var rows = 2;
            // Two rows with three gaps: a grid height of 260 gives (260 - 18) / 2 = 121 per cell.
            var itemH = (gridHeight - pad * (rows + 1f)) / rows;

            if (_loot.Items == null) return;
            for (var i = 0; i < _loot.Items.Count && i < _displayedLootCount; i++)
            {
                // Items fill rows left to right, so index 5 lands at column 1, row 1.
                var col = i % GridCols;
                var row = i / GridCols;
                var r = new Rect(area.x + pad + col * (itemW + pad), gridTop + pad + row * (itemH + pad), itemW, itemH);
                var item = _loot.Items[i];
                var rarityColor = RarityColor(item.Definition.Rarity);

                DrawColorRect(r, rarityColor * 0.35f);
                DrawColorRect(new Rect(r.x, r.y, r.width, 2f), rarityColor);
                _itemNameStyle.fontSize = Mathf.Max(9, (int)(r.height * 0.22f));
                // Names are cut to five characters so they fit the narrow cells.
                DrawLabel(r, Truncate(item.Definition.DisplayName, 5), _itemNameStyle, Color.white);
                _valueStyle.fontSize = Mathf.Max(8, (int)(r.height * 0.18f));
                DrawLabel(new Rect(r.x, r.yMax - r.height * 0.3f, r.width, r.height * 0.28f),
                    FormatValue(item.Value), _valueStyle, HudGreen);
            }
        }

        private void DrawTotalValue(Rect area)
        {
            var barHeight = area.height * 0.12f;
            var bar = new Rect(area.x, area.yMax - barHeight, area.width, barHeight);
            DrawColorRect(bar, new Color(0f, 0f, 0f, 0.55f));
            _valueStyle.fontSize = Mathf.Max(14, (int)(barHeight * 0.55f));
            // Before settlement the bar shows revealed value against the full target; afterwards
            // it shows the scrolling total.
            var label = _settlementDisplayValue > 0
                ? "本局总价值: " + FormatValue((int)_settlementDisplayValue) + " 哈夫币"
                : "已获: " + FormatValue(_runningTotal) + " / " + FormatValue(_targetTotal);
            DrawLabel(bar, label, _valueStyle, HudGreen);
        }

        private static string TierLabel(UnboxLootGenerator.RoundTier tier) => tier switch
        {
            UnboxLootGenerator.RoundTier.Rare => "稀有局",
            UnboxLootGenerator.RoundTier.JackPot => "暴富局",
            UnboxLootGenerator.RoundTier.Supreme => "极品局",
            _ => "普通局",
        };

        private static Color RarityColor(ItemRarity rarity) => rarity switch
        {
            ItemRarity.Common => new Color(0.2f, 0.85f, 0.3f),
            ItemRarity.Rare => new Color(0.25f, 0.55f, 1f),
            ItemRarity.Epic => new Color(0.65f, 0.3f, 0.95f),
            ItemRarity.Legendary => new Color(0.95f, 0.78f, 0.2f),
            ItemRarity.Mythic => new Color(0.95f, 0.2f, 0.2f),
            _ => new Color(0.55f, 0.58f, 0.62f),
        };

        private static string FormatValue(int value)
        {
            // Values from 10000 upward are shown in units of 10000 with at most one decimal, so
            // 12345 becomes "1.2万" and 10000 becomes "1万".
            if (value >= 10000) return (value / 10000f).ToString("0.#", CultureInfo.InvariantCulture) + "万";
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Truncate(string s, int max)
        {
            // A null or empty name still draws a placeholder.
            if (string.IsNullOrEmpty(s)) return "?";
            // A five-character limit turns a seven-character name into its first five plus an
            // ellipsis.
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        private static void DrawLabel(Rect rect, string text, GUIStyle style, Color color)
        {
            var previous = GUI.color;
            // Each call sets the style's text colour, so the shared style never carries a stale
            // colour into the next label.
            style.normal.textColor = color;
            GUI.color = color;
            GUI.Label(rect, text, style);
            GUI.color = previous;
        }

        private static void DrawColorRect(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, _white);
            GUI.color = previous;
        }

        private void EnsureResources()
        {
            // GUI.skin is readable only inside OnGUI, which is why the styles are built here on
            // first draw and not at Bind.
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }

            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }
            if (_valueStyle == null)
            {
                _valueStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }
            if (_itemNameStyle == null)
            {
                _itemNameStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontStyle = FontStyle.Bold,
                };
            }
        }
    }
}
