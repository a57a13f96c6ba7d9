/*
 * Adds a row of key hints for packing and repacking cargo above the game's build hint bar, styled
 * after that bar's own texts and chips. Tick is called with the current KeyHints. It decides
 * whether the hints are wanted, builds the row once per KeyHints instance, then shows or hides the
 * row, positions it, and refreshes its key texts. Building runs Build, CreateRow, AddHint and
 * AddChip, with NewObj and NewText making each object. CreateRow has to run first because every
 * later object copies the row's layer. All state sits in static fields shared by every call.
 */
using System;
using BepInEx;
using CargoToGo.Configuration;
using CargoToGo.Core;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UI;

namespace CargoToGo.Features.KeyHints.Infrastructure
{
    // The mod's Pack and Repack hints, in a row of their own that sits above the vanilla build
    // hint bar. The row shows while the bar is visible, the hints are switched on and no gamepad
    // is in use. The key texts are re-read on a cadence and assigned only on change.
    // Everything is guarded: if building or updating the row fails, the hints are skipped for
    // the rest of the session, never at the cost of a game exception.
    // The styles - fonts, sizes and chip image - come from the bar's own texts (see KeyHintTemplate).
    internal static class KeyHintUi
    {
        /// <summary>
        /// The key texts are re-read only once more than this many frames have passed since the
        /// last read. For example, a read at frame 100 is next repeated at frame 161.
        /// </summary>
        private const int RefreshEveryFrames = 60;
        private const double ShowingStatusSeconds = 5;
        private const float RowSpacing = 45f;  // between the two hints
        private const float HintSpacing = 10f; // a hint's label and chip
        private const float ChipPadding = 12f; // inside the chip, either side of the key text
        private const float MinRowGap = 10f;   // above the bar, at least this
        private const float RowGapFactor = 0.9f;
        private const float Half = 0.5f;
        /// <summary>
        /// The KeyHints instance the current row was built for; any other instance marks the row as
        /// stale.
        /// </summary>
        private static global::KeyHints _builtFor;
        private static GameObject _row;
        /// <summary>
        /// Kept so the Pack hint alone can be hidden when PackInWorld is off; the Repack hint is
        /// never toggled on its own.
        /// </summary>
        private static GameObject _packHint;
        /// <summary>
        /// The two chip texts are set by Build and later rewritten by RefreshKeys.
        /// </summary>
        private static TMPro.TMP_Text _packKey;
        private static TMPro.TMP_Text _repackKey;
        /// <summary>
        /// Once set, Tick returns at once on every later call, so nothing is built or updated
        /// again.
        /// </summary>
        private static bool _disabled;
        /// <summary>
        /// Starts at 0, so the first refresh waits until the frame count passes 60.
        /// </summary>
        private static int _lastRefresh;

        internal static void Tick(global::KeyHints kh)
        {
            // A disabled flag, a null KeyHints or a null bar each end the call before anything is
            // touched.
            var buildHints = _disabled || kh == null ? null : kh.m_buildHints;
            if (buildHints == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("KeyHintUi.Tick:none", RuleLog.StatusSeconds,
                        $"KeyHintUi.Tick: no hints - disabled {_disabled}, kh {kh != null}, " +
                        $"build hint bar {buildHints != null}");
                return;
            }

            // An exception from building or updating sets the disabled flag, so a failure is
            // logged once rather than on every frame.
            try
            {
                TickHints(kh, buildHints);
            }
            catch (Exception ex)
            {
                _disabled = true;
                ModLog.Error("Key hint bar extension failed and was disabled for this session | " + ex);
            }
        }

        private static void TickHints(global::KeyHints kh, GameObject buildHints)
        {
            // Order matters: the row must exist for this KeyHints before ShowRow touches _row,
            // _packHint and the key texts.
            var want = WantHints(buildHints);
            var ready = EnsureRow(kh, want);
            if (ready) ShowRow(buildHints, want);
            if (RuleLog.IsOn())
                ModLog.Every(nameof(KeyHintUi) + "." + nameof(Tick), ShowingStatusSeconds,
                    $"{nameof(KeyHintUi)}.Tick: want {want}, row ready {ready}, disabled {_disabled} " +
                    $"(pack hint {ModSettings.PackInWorld.Value}, last key refresh frame {_lastRefresh})");
        }

        private static bool WantHints(GameObject buildHints)
        {
            var switchedOn = ModSettings.On && ModSettings.ShowKeyHints.Value;
            // Every condition must hold: mod on, hint setting on, bar active in the hierarchy, and
            // no gamepad input. Any one failing hides the row.
            var want = switchedOn && buildHints.activeInHierarchy && !ZInput.IsGamepadActive();
            if (RuleLog.IsOn())
                ModLog.Every(nameof(KeyHintUi) + "." + nameof(WantHints), RuleLog.StatusSeconds,
                    $"{nameof(KeyHintUi)}.{nameof(WantHints)}: {want} - switched on {switchedOn}, " +
                    $"bar visible {buildHints.activeInHierarchy}");
            return want;
        }

        private static bool EnsureRow(global::KeyHints kh, bool want)
        {
            // A row is stale when none exists or it was built for another KeyHints. A stale row is
            // rebuilt only while hints are wanted, so a rebuild waits until the bar is next
            // visible.
            var stale = _row == null || _builtFor != kh;
            if (stale && want)
            {
                if (_row != null) UnityEngine.Object.Destroy(_row); // KeyHints.Awake rebuilt the bar
                // A failed build sets the disabled flag, so from the next call on Tick skips
                // everything.
                _disabled = !Build(kh);
            }

            // Ready requires the row to belong to this exact KeyHints, so ShowRow never works on a
            // row built for another bar.
            var ready = !_disabled && _row != null && _builtFor == kh;
            if (RuleLog.IsOn())
                ModLog.Every(nameof(KeyHintUi) + "." + nameof(EnsureRow), RuleLog.StatusSeconds,
                    $"{nameof(KeyHintUi)}.{nameof(EnsureRow)}: stale {stale}, want {want}, " +
                    $"disabled {_disabled}, ready {ready}");
            return ready;
        }

        private static void ShowRow(GameObject buildHints, bool want)
        {
            if (_row.activeSelf != want) _row.SetActive(want);
            // Refresh is only computed while the row is wanted, so a hidden row keeps its old key
            // texts until it shows again and the cadence allows a read.
            var refresh = want && Time.frameCount - _lastRefresh > RefreshEveryFrames;
            if (want)
            {
                // This is re-applied on each visible frame, so toggling PackInWorld takes effect
                // without a rebuild. The row's layout group skips the inactive hint and closes the
                // gap.
                _packHint.SetActive(ModSettings.PackInWorld.Value);
                // The row is repositioned on each visible frame because the bar's texts can move
                // or change size.
                Position(buildHints);
            }

            if (refresh)
            {
                _lastRefresh = Time.frameCount;
                RefreshKeys();
            }

            if (RuleLog.IsOn())
                ModLog.Every(nameof(KeyHintUi) + "." + nameof(ShowRow), RuleLog.StatusSeconds,
                    $"{nameof(KeyHintUi)}.{nameof(ShowRow)}: shown {want}, keys refreshed {refresh} " +
                    $"(frame {Time.frameCount})");
        }

        // The row's styles come from a template hint of the vanilla build hint bar, or from the
        // bar's first texts when no template hint is found.
        private static bool Build(global::KeyHints kh)
        {
            var buildHints = kh.m_buildHints;
            Transform hintRoot;
            TMPro.TMP_Text labelStyle, keyStyle;
            // The first attempt finds a template hint under the bar and picks its label and key
            // texts. If either step fails, FallbackTexts takes texts from the bar instead. With no
            // text at all, Build returns false and the hints are disabled.
            if (!KeyHintTemplate.TryFindHintRoot(buildHints.transform, out hintRoot) ||
                !KeyHintTemplate.PickTexts(hintRoot, out labelStyle, out keyStyle))
            {
                if (!KeyHintTemplate.FallbackTexts(buildHints, out labelStyle, out keyStyle))
                {
                    ModLog.Warn("Key hint bar: no TextMeshPro text found under '" +
                                buildHints.name + "'; hints not added.");
                    return false;
                }
            }

            // EffectiveSize and BalanceSizes settle both sizes here. NewText later turns
            // autosizing off, so the row keeps these sizes.
            var labelSize = KeyHintTemplate.EffectiveSize(labelStyle);
            var keySize = KeyHintTemplate.EffectiveSize(keyStyle);
            KeyHintTemplate.BalanceSizes(ref labelSize, ref keySize);
            ModLog.Verbose("Key hint font sizes: label " + labelSize + " (property " +
                           labelStyle.fontSize + ", autosize " + labelStyle.enableAutoSizing +
                           "), key " + keySize + " (property " + keyStyle.fontSize +
                           ", autosize " + keyStyle.enableAutoSizing + ")");
            // The chip image may be null; AddChip then builds chips with no background but the
            // same padding.
            var chipImg = KeyHintTemplate.ChipImageOf(keyStyle, buildHints.transform);
            if (ModLog.DebugOn) KeyHintTemplate.DumpHierarchy(buildHints.transform, hintRoot, labelStyle, keyStyle, chipImg);
            // CreateRow must come before AddHint, because NewObj copies the row's layer and the
            // hints are parented under the row.
            CreateRow(buildHints);
            var style = new HintStyle(labelStyle, keyStyle, labelSize, keySize, chipImg);
            // The chips start with the current key strings; RefreshKeys later only picks up
            // changed bindings.
            _packHint = AddHint("Pack", style, Loc.T("cg_hint_pack"), PackKeys(), out _packKey);
            AddHint("Repack", style, Loc.T("cg_hint_repack"), RepackKeys(), out _repackKey);
            _builtFor = kh;
            ModLog.Info("Key hint bar: added Pack/Repack hints (font " + labelSize + "/" + keySize + ")" +
                        (hintRoot != null
                            ? " (style copied from '" + hintRoot.name + "')."
                            : " (no template hint found, used first text style)."));
            return _row != null && _builtFor == kh;
        }

        private static void CreateRow(GameObject buildHints)
        {
            var canvas = buildHints.GetComponentInParent<Canvas>();
            // The row hangs from the bar's canvas, or from the bar's parent when no canvas is
            // found.
            var parent = canvas != null ? canvas.transform : buildHints.transform.parent;
            _row = new GameObject("CargoToGoHints", typeof(RectTransform));
            _row.layer = buildHints.layer;
            var rowRect = (RectTransform)_row.transform;
            rowRect.SetParent(parent, false);
            // Anchors sit at the parent's centre and the pivot at the bottom centre, so the
            // position set in Position is the row's bottom-middle point.
            rowRect.anchorMin = rowRect.anchorMax = new Vector2(Half, Half);
            rowRect.pivot = new Vector2(Half, 0f);
            var layout = _row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.MiddleCenter;
            // Children get their preferred sizes and are never stretched. The fitter below then
            // shrinks the row around them, so its width follows the text lengths.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var fit = _row.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ModLog.Verbose($"{nameof(KeyHintUi)}.{nameof(CreateRow)}: row under {parent.name} " +
                           $"(canvas {canvas != null})");
        }

        private static GameObject AddHint(string name, HintStyle style, string labelText,
            string keyText, out TMPro.TMP_Text keyOut)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(nameof(KeyHintUi) + "." + nameof(AddHint) + "(name=" + name + ", style=" + style +
                               ", labelText=" + labelText + ", keyText=" + keyText + ")");
            // Each hint is a horizontal group holding a label and a key chip, HintSpacing apart.
            var hint = NewObj("Hint_" + name, _row.transform);
            var layout = hint.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = HintSpacing;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            // The label text is set once here; only the key text is refreshed later.
            NewText("Label", hint.transform, style.LabelStyle, style.LabelSize).text = labelText;
            keyOut = AddChip(hint.transform, style, keyText);
            if (RuleLog.IsOn())
                ModLog.Verbose($"{nameof(KeyHintUi)}.{nameof(AddHint)}: returns {hint} (key text {keyOut.text})");
            return hint;
        }

        // A key chip: the bar's chip image behind the key text, padded on either side.
        private static TMPro.TMP_Text AddChip(Transform hint, HintStyle style, string keyText)
        {
            var chip = NewObj("Chip", hint);
            var chipImg = style.ChipImg;
            if (chipImg != null)
            {
                var image = chip.AddComponent<Image>();
                // Sprite, type and colour are copied from the bar's chip, so the chip draws the
                // same way at any key width.
                image.sprite = chipImg.sprite;
                image.type = chipImg.type;
                image.color = chipImg.color;
                // With raycastTarget off, the chip does not catch pointer input.
                image.raycastTarget = false;
            }

            var content = chip.AddComponent<HorizontalLayoutGroup>();
            content.spacing = 0f;
            content.childAlignment = TextAnchor.MiddleCenter;
            content.childControlWidth = content.childControlHeight = true;
            content.childForceExpandWidth = content.childForceExpandHeight = false;
            // The chip holds a spacer, the key text, then another spacer, giving ChipPadding on
            // each side. A key text 40 wide makes a chip 64 wide.
            Spacer(chip.transform, ChipPadding);
            var key = NewText("Key", chip.transform, style.KeyStyle, style.KeySize);
            key.text = keyText;
            // The text's own height plus the padding: a key text 20 high gives a chip at least 32
            // high.
            key.gameObject.AddComponent<LayoutElement>().minHeight = key.preferredHeight + ChipPadding;
            Spacer(chip.transform, ChipPadding);
            if (RuleLog.IsOn())
                ModLog.Verbose($"{nameof(KeyHintUi)}.{nameof(AddChip)}: returns {key} (text {keyText}, " +
                               $"chip image {chipImg != null})");
            return key;
        }

        // Everything the hint row needs to look like a vanilla hint bar line.
        private sealed class HintStyle
        {
            internal HintStyle(TMPro.TMP_Text labelStyle, TMPro.TMP_Text keyStyle,
                float labelSize, float keySize, Image chipImg)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose($"{nameof(HintStyle)}.{nameof(HintStyle)}(labelStyle={labelStyle}, keyStyle={keyStyle}, " +
                                   $"labelSize={labelSize}, keySize={keySize}, chipImg={chipImg})");
                LabelStyle = labelStyle;
                KeyStyle = keyStyle;
                LabelSize = labelSize;
                KeySize = keySize;
                ChipImg = chipImg;
            }

            internal TMPro.TMP_Text LabelStyle { get; }
            internal TMPro.TMP_Text KeyStyle { get; }
            internal float LabelSize { get; }
            internal float KeySize { get; }
            internal Image ChipImg { get; }
        }

        private static GameObject NewObj(string name, Transform parent)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            // This reads _row, so CreateRow must already have run. Passing false to SetParent
            // keeps the local layout values rather than the world position.
            obj.layer = _row.layer;
            obj.transform.SetParent(parent, false);
            if (RuleLog.IsOn())
                ModLog.Verbose($"{nameof(KeyHintUi)}.{nameof(NewObj)}: returns {obj} (parent {parent})");
            return obj;
        }

        private static void Spacer(Transform parent, float width)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(nameof(KeyHintUi) + "." + nameof(Spacer) + "(parent=" + parent +
                               ", width=" + width + ")");
            var element = NewObj("Spacer", parent).AddComponent<LayoutElement>();
            // Setting both the minimum and preferred width holds the spacer at this width in its
            // group.
            element.minWidth = element.preferredWidth = width;
        }

        private static TMPro.TMP_Text NewText(string name, Transform parent, TMPro.TMP_Text style,
            float size)
        {
            var text = NewObj(name, parent).AddComponent<TMPro.TextMeshProUGUI>();
            text.font = style.font;
            text.fontSharedMaterial = style.fontSharedMaterial;
            // Autosizing is turned off so the size chosen in Build holds, whatever the template's
            // autosize setting.
            text.enableAutoSizing = false;
            text.fontSize = size;
            text.fontStyle = style.fontStyle;
            text.color = style.color;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            // No wrapping plus overflow keeps each text on one line at full width, which the
            // layout groups then measure.
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
            // Rich text is off, so the key strings are shown as plain characters and never read as
            // markup.
            text.richText = false;
            text.raycastTarget = false;
            if (RuleLog.IsOn())
                ModLog.Verbose($"{nameof(KeyHintUi)}.{nameof(NewText)}: returns {text} " +
                               $"(name {name}, style {style}, size {size})");
            return text;
        }

        // Above the bar: the row's bottom edge sits over the top of the bar's visible texts, by
        // their height times RowGapFactor but at least MinRowGap, centred on them. The texts are
        // measured, not the bar's rect. Z is the bar's.
        private static void Position(GameObject buildHints)
        {
            // Only active texts are gathered, so the bar's hidden hints neither widen nor raise
            // the box.
            var texts = buildHints.GetComponentsInChildren<TMPro.TMP_Text>(false);
            // The bounds start at opposite extremes so the first corner seen sets each of them.
            var left = float.MaxValue;
            var right = float.MinValue;
            var bottom = float.MaxValue; // y rising upwards
            var top = float.MinValue;
            var corners = new Vector3[4];
            foreach (var text in texts)
            {
                ((RectTransform)text.transform).GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    left = Mathf.Min(left, c.x);
                    right = Mathf.Max(right, c.x);
                    bottom = Mathf.Min(bottom, c.y);
                    top = Mathf.Max(top, c.y);
                }
            }

            // With no active text the bounds stay at their extremes and the row keeps its last
            // position.
            if (texts.Length > 0)
            {
                // Texts spanning y 100 to 130 give a height of 30 and a gap of max(10, 27) = 27,
                // so the row's bottom sits at 157. Texts only 8 high give 7.2, and the gap is
                // raised to 10.
                var gap = Mathf.Max(MinRowGap, (top - bottom) * RowGapFactor);
                _row.transform.position =
                    new Vector3((left + right) * Half, top + gap, buildHints.transform.position.z);
            }

            if (RuleLog.IsOn())
                ModLog.Every(nameof(KeyHintUi) + "." + nameof(Position), RuleLog.StatusSeconds,
                    $"{nameof(KeyHintUi)}.{nameof(Position)}: {texts.Length} bar text(s), row at {_row.transform.position}");
        }

        // The bound key of an action, localized; the fallback when there is none or it was not
        // localized.
        private static string BoundKey(string action, string fallback)
        {
            string text = null;
            // An exception from the input or localization lookup is caught, which leaves text null
            // and the fallback in use.
            try
            {
                var zi = ZInput.instance;
                var key = zi != null ? zi.GetBoundKeyString(action, true) : null;
                text = string.IsNullOrEmpty(key) ? null : Localization.instance.Localize(key);
            }
            catch (Exception ex)
            {
                ModLog.Verbose("BoundKey(" + action + ") failed: " + ex.GetType().FullName + ": " + ex.Message +
                               " - using " + fallback);
            }

            // Null or empty text, or text starting with "$" or "[", is replaced by the fallback.
            // An unbound Attack therefore gives "Mouse-1".
            var result = !string.IsNullOrEmpty(text) && !text.StartsWith("$", StringComparison.Ordinal) &&
                         !text.StartsWith("[", StringComparison.Ordinal)
                ? text
                : fallback;
            if (RuleLog.IsOn())
                ModLog.Verbose(nameof(KeyHintUi) + "." + nameof(BoundKey) + ": returns " + result + " for " + action +
                               " (bound text '" + text + "')");
            return result;
        }

        // Pack: Ctrl + Alt + the bound Attack key.
        private static string PackKeys()
        {
            // With Attack bound to a key shown as "X", the hint reads "Ctrl + Alt + X".
            var key = "Ctrl + Alt + " + BoundKey("Attack", "Mouse-1");
            if (RuleLog.IsOn())
                RuleLog.Every(nameof(KeyHintUi) + "." + nameof(PackKeys), RuleLog.StatusSeconds,
                    nameof(KeyHintUi) + "." + nameof(PackKeys) + ": " + key);
            return key;
        }

        // Repack: Alt + the bound Remove key.
        private static string RepackKeys()
        {
            var key = "Alt + " + BoundKey("Remove", "Mouse-3");
            if (RuleLog.IsOn())
                RuleLog.Every(nameof(KeyHintUi) + "." + nameof(RepackKeys), RuleLog.StatusSeconds,
                    nameof(KeyHintUi) + "." + nameof(RepackKeys) + ": " + key);
            return key;
        }

        // The two key strings; the text is assigned only on change.
        private static void RefreshKeys()
        {
            // Both strings are rebuilt from the current bindings. _packKey and _repackKey are set
            // here because ShowRow runs only after a successful build.
            var pack = PackKeys();
            if (_packKey.text != pack) _packKey.text = pack;
            var repack = RepackKeys();
            if (_repackKey.text != repack) _repackKey.text = repack;
            if (RuleLog.IsOn())
                ModLog.Every(nameof(KeyHintUi) + "." + nameof(RefreshKeys), RuleLog.StatusSeconds,
                    nameof(KeyHintUi) + "." + nameof(RefreshKeys) + ": pack '" + pack + "', repack '" + repack + "'");
        }
    }
}
