/*
 * Works on a key hint's template object: finding it under a root, choosing its label and key
 * texts, and measuring and evening out their font sizes. It also finds the chip image behind the
 * key and logs the hierarchy for diagnosis. TryFindHintRoot locates a template, PickTexts or
 * FallbackTexts choose the texts, and EffectiveSize and BalanceSizes adjust sizes. ChipImageOf and
 * DumpHierarchy are standalone. No state is kept between calls.
 */
using global::System;
using global::System.Collections.Generic;
using global::TMPro;
using global::UnityEngine;
using global::UnityEngine.UI;
using global::KydlCore.Common;
using global::CargoToGo.Core;

namespace CargoToGo.Features.KeyHints.Infrastructure {
    // Helpers around the key hint template: which texts hold the label and the key, a
    // fallback when the template is missing, font size balancing, the key's chip image,
    // the template search and a diagnostic dump. The caller changes the text pair.
    internal static class KeyHintTemplate {
        // Smallest label:key font ratio we let stand; below it the smaller size is raised.
        private const float MinSizeRatio = 0.6f;
        /// <summary>
        /// The dump's line limit. Walk stops after about this many entries, so a large hierarchy
        /// cannot flood the log.
        /// </summary>
        private const int    MaxDumpLines = 150;

        // Picks the label and key texts of the template: the active texts, or all texts
        // including inactive ones when there aren't exactly two active. With at least two,
        // the first is the label unless it sits more than one unit right of the second.
        internal static bool PickTexts(Transform tpl, out TMP_Text label, out TMP_Text key) {
            // Active texts are tried first. Only when their count isn't exactly two does the
            // search widen to inactive ones, where a count of two or more still succeeds.
            List<TMP_Text> texts = new List<TMP_Text>(tpl.GetComponentsInChildren<TMP_Text>(false));
            if (texts.Count != 2) texts = new List<TMP_Text>(tpl.GetComponentsInChildren<TMP_Text>(true));
            bool found = texts.Count >= 2;
            // Ordering is by world x position, with one unit of tolerance, so texts that are
            // almost aligned keep hierarchy order. If the first text's x is 5 and the second's is
            // 3, they are swapped, and the second becomes the label.
            bool swapped = found && texts[0].transform.position.x > texts[1].transform.position.x + 1f;
            int i = swapped ? 1 : 0;
            label = found ? texts[i] : null;
            key = found ? texts[1 - i] : null;
            ModLog.Verbose("KeyHintTemplate.PickTexts: template " + tpl.name + ", texts " + texts.Count + ", found " + found + ", swapped " + swapped);
            return found;
        }

        // Fallback: the first text under the given object (inactive ones included) serves
        // as both label and key; false when there is none.
        internal static bool FallbackTexts(GameObject buildHints, out TMP_Text label, out TMP_Text key) {
            TMP_Text[] texts = buildHints.GetComponentsInChildren<TMP_Text>(true);
            // With a single text found, label and key are the same object, so changing one changes
            // the other.
            label = key = texts.Length != 0 ? texts[0] : null;
            ModLog.Verbose("KeyHintTemplate.FallbackTexts: " + texts.Length + " text(s) under " + buildHints.name);
            return label != null;
        }

        // Balances the label and key font sizes to within KeyHintTemplate.MinSizeRatio of each
        // other, raising the smaller to the larger when they're far apart.
        internal static void BalanceSizes(ref float labelSize, ref float keySize) {
            // Equality at the ratio is left alone. For label 10 and key 20, 10 is less than 12, so
            // the label becomes 20. The second check then sees equal sizes and does nothing. For
            // label 20 and key 10, only the second check fires, and the key becomes 20.
            if (labelSize < keySize * MinSizeRatio) labelSize = keySize;
            if (keySize < labelSize * MinSizeRatio) keySize = labelSize;
            ModLog.Verbose("KeyHintTemplate.BalanceSizes: label " + labelSize + ", key " + keySize);
        }

        // The chip behind a key text: climbs from the key up to (not including) the bar until
        // an image is found (null when there is none).
        internal static Image ChipImageOf(TMP_Text key, Transform bar) {
            Image chip = null;
            // The walk starts at the key's own object, so an Image on the key itself counts. If
            // bar is not an ancestor, the walk runs up to the scene root.
            for (Transform t = key.transform; chip == null && t != null && t != bar;
                t = t.parent) chip = t.GetComponent<Image>();
            ModLog.Verbose("KeyHintTemplate.ChipImageOf: key " + key.name + " - chip " + (chip != null ? chip.name : "<none>"));
            return chip;
        }

        // A breadth-first hunt under the root for an active object holding exactly two
        // active TMP texts (label and key).
        internal static bool TryFindHintRoot(Transform root, out Transform found) {
            if (RuleLog.IsOn()) ModLog.Verbose("KeyHintTemplate.TryFindHintRoot(root=" + root + ")");
            List<Transform> queue = new List<Transform>();
            // The root itself is never tested; only its descendants are. The list grows as a queue
            // read by index, so nothing is removed while scanning.
            foreach (Transform t in root) queue.Add(t);
            found = null;
            for (int i = 0; found == null && i < queue.Count; i++) {
                Transform t = queue[i];
                // Inactive objects are skipped, and their children are never queued.
                if (!t.gameObject.activeInHierarchy) continue;
                // The count covers the whole subtree, so a higher container with exactly two texts
                // wins over its children. Children are still queued on the matching pass, but the
                // loop condition ends the search.
                found = t.GetComponentsInChildren<TMP_Text>(false).Length == 2 ? t : null;
                AddChildren(t, queue);
            }
            bool result = found != null;
            if (RuleLog.IsOn()) ModLog.Verbose("KeyHintTemplate.TryFindHintRoot: returns " + result + ", found " + found + " (searched under " + root + ")");
            return result;
        }

        internal static void AddChildren(Transform t, List<Transform> q) {
            foreach (Transform c in t) q.Add(c);
            if (RuleLog.IsOn()) ModLog.Verbose("KeyHintTemplate.AddChildren: " + t.childCount + " child(ren) of " + t.name + " queued (" + q.Count + " total)");
        }

        // The font size a text actually shows at - fontSize when fixed, the size the mesh
        // pass settled on when autosized (fontSizeMax if that can't be read).
        internal static float EffectiveSize(TMP_Text t) {
            // This is the fallback if the mesh pass gives nothing usable: fontSizeMax under
            // autosize, fontSize otherwise.
            float size = t.enableAutoSizing ? t.fontSizeMax : t.fontSize;
            // Autosize text does not publish the size it settled on: ask the
            // mesh pass.
            try {
                t.ForceMeshUpdate(false, false);
                TMP_TextInfo ti = t.textInfo;
                // The first character's point size stands for the whole text. Empty text, or a
                // size of 1 or below, keeps the property value.
                if (ti != null && ti.characterCount > 0 && ti.characterInfo != null && ti.characterInfo.Length > 0 && ti.characterInfo[0].pointSize > 1f) size = ti.characterInfo[0].pointSize;
            } catch (Exception ex) {
                ModLog.Verbose("EffectiveSize failed: " + ex.GetType().FullName + ": " + ex.Message + " - using the font size property");
            }
            if (RuleLog.IsOn()) ModLog.Verbose("KeyHintTemplate.EffectiveSize: returns " + size + " for " + t.name + " (autosize " + t.enableAutoSizing + ")");
            return size;
        }

        internal static void DumpHierarchy(Transform root, Transform tpl, TMP_Text label, TMP_Text key, Image chip) {
            int lines = 0;
            // Label and key must be non-null here; tpl and chip may be null.
            ModLog.Verbose("KeyHints dump: template=" + (tpl != null ? tpl.name : "none") + " label=" + label.name + " key=" + key.name + " chipImage=" + (chip != null ? chip.name : "none"));
            Walk(root, 0, ref lines);
        }

        internal static void Walk(Transform t, int depth, ref int lines) {
            // The counter rises on every visit. After about 151 entries, each further node returns
            // before printing or visiting its own children.
            if (lines++ > MaxDumpLines) { if (RuleLog.IsOn()) ModLog.Verbose("KeyHintTemplate.Walk: dump cut at " + MaxDumpLines + " lines (t=" + t + ", depth=" + depth + ")"); return; }
            TMP_Text text = t.GetComponent<TMP_Text>();
            List<string> comps = new List<string>();
            foreach (Component c in t.GetComponents<Component>()) if (c != null) comps.Add(c.GetType().Name);
            // Depth is shown as one dot per level. Components are listed by type name, with null
            // entries skipped, and any text content is quoted.
            ModLog.Verbose("KeyHints dump: " + new string('.', depth) + t.name + " active=" + t.gameObject.activeSelf +
                " [" + string.Join(",", comps.ToArray()) + "]" + (text != null ? " text='" + text.text + "'" : ""));
            foreach (Transform c in t) Walk(c, depth + 1, ref lines);
        }
    }
}
