using System;
using System.Collections.Generic;
using CargoToGo.Configuration;
using KydlCore.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CargoToGo.Features.KeyHints.Infrastructure
{
  /// <summary>
  /// "Pack" / "Repack" hint texts shown above the build key hints while building.
  /// A horizontal row built at runtime whose text and chip styles are copied from an existing key hint.
  /// One <see cref="Tick"/> per frame syncs visibility and position; the key texts are refreshed every 60 frames
  /// (see <see cref="RefreshKeys"/>).
  /// </summary>
  internal static class KeyHintUi
  {
    /// <summary>
    /// Bundles the template texts, the resolved sizes and the chip image, so AddHint takes a single
    /// style argument.
    /// </summary>
    private readonly struct HintStyle
    {
      internal HintStyle(TMP_Text labelStyle, TMP_Text keyStyle, float labelSize, float keySize, Image chipImg)
      {
        LabelStyle = labelStyle;
        KeyStyle = keyStyle;
        LabelSize = labelSize;
        KeySize = keySize;
        ChipImg = chipImg;
      }

      internal TMP_Text LabelStyle { get; }
      internal TMP_Text KeyStyle { get; }
      internal float LabelSize { get; }
      internal float KeySize { get; }
      internal Image ChipImg { get; }
    }

    /// <summary>
    /// The KeyHints instance the row was built for; when it changes, Tick destroys the row and
    /// builds a new one.
    /// </summary>
    private static KeyHints _builtFor;
    private static GameObject _row;
    private static GameObject _packHint;
    private static GameObject _repackHint;
    private static TMP_Text _packKey;
    private static TMP_Text _repackKey;
    /// <summary>
    /// Once set, Tick does nothing for the rest of the session; nothing here resets it.
    /// </summary>
    private static bool _disabled;
    /// <summary>
    /// Starts at 0, so the first key refresh happens once frameCount passes 60.
    /// </summary>
    private static int _lastRefresh;

    /// <summary>
    /// One frame: rebuild after a KeyHints instance change, sync activity with the build hints and the settings, re-anchor.
    /// Errors disable the extension for the session (the key hints themselves must never be affected).
    /// </summary>
    internal static void Tick(KeyHints kh)
    {
      if (_disabled || kh == null) return;
      try
      {
        var buildHints = kh.m_buildHints;
        if (buildHints == null) return;
        bool wanted = ModSettings.On && ModSettings.ShowKeyHints.Value && buildHints.activeInHierarchy && !ZInput.IsGamepadActive();
        if (_row == null || _builtFor != kh)
        {
          // Nothing is built while the hints are not wanted, so a hidden bar costs no work.
          if (!wanted) return;
          if (_row != null) UnityEngine.Object.Destroy(_row);
          // A failed build disables the extension instead of being retried every frame.
          if (!Build(kh)) { _disabled = true; return; }
        }

        // The state is compared first so SetActive is called only on a change.
        if (_row.activeSelf != wanted) _row.SetActive(wanted);
        if (!wanted) return;

        // Repack always shows while the row is active; only Pack depends on the in-world packing
        // setting.
        _packHint.SetActive(ModSettings.PackInWorld.Value);
        Position(buildHints);
        // The binding lookup and localization run about once a second rather than every frame.
        // Example: with _lastRefresh at 100, the next refresh is at frame 161.
        if (Time.frameCount - _lastRefresh > 60) { _lastRefresh = Time.frameCount; RefreshKeys(); }
      }
      catch (Exception e)
      {
        _disabled = true;
        ModLog.Error("Key hint bar extension failed and was disabled for this session | " + e);
      }
    }

    /// <summary>Clone the style of one existing hint (its texts' font, size and color; its chip's sprite and color)
    /// into the new row.</summary>
    private static bool Build(KeyHints kh)
    {
      var buildHints = kh.m_buildHints;
      TMP_Text label = null, key = null;
      var root = FindHintRoot(buildHints.transform);
      if (root != null)
      {
        var texts = new List<TMP_Text>(root.GetComponentsInChildren<TMP_Text>(false));
        // When the active texts are not exactly a label and a key, inactive texts are counted as
        // well.
        if (texts.Count != 2) texts = new List<TMP_Text>(root.GetComponentsInChildren<TMP_Text>(true));
        if (texts.Count >= 2)
        {
          label = texts[0]; key = texts[1];
          // the label is the text further left
          if (texts[0].transform.position.x > texts[1].transform.position.x + 1f) { label = texts[1]; key = texts[0]; }
        }
      }

      // Without a template hint, label and key both take the style of the first text found, so
      // they look alike.
      if (label == null)
      {
        var all = buildHints.GetComponentsInChildren<TMP_Text>(true);
        if (all.Length == 0)
        {
          ModLog.Warn("Key hint bar: no TextMeshPro text found under the build hints; hints not added.");
          return false;
        }

        label = key = all[0];
      }

      float labelSize = EffectiveSize(label), keySize = EffectiveSize(key);
      // A size less than 60% of the other is raised to match it. Example: label 10 and key 20 give
      // label 20.
      if (labelSize < keySize * 0.6f) labelSize = keySize;
      if (keySize < labelSize * 0.6f) keySize = labelSize;
      ModLog.Verbose("Key hint font sizes: label " + labelSize + " (property " + label.fontSize
          + ", autosize " + label.enableAutoSizing + "), key " + keySize + " (property " + key.fontSize + ", autosize " + key.enableAutoSizing + ")");

      // chip = the nearest image on the key text or its ancestors, below the build hints
      Image chip = null;
      // The walk stops at the build hints, so an image on that container or above it is never used
      // as the chip.
      for (var t = key.transform; t != null && t != buildHints.transform; t = t.parent)
      {
        var icon = t.GetComponent<Image>();
        if (icon != null) { chip = icon; break; }
      }

      if (ModLog.DebugOn) DumpHierarchy(buildHints.transform, root, label, key, chip);

      // The row is parented to the canvas rather than the build hints, so their layout does not
      // move it; Position places it every frame.
      var canvas = buildHints.GetComponentInParent<Canvas>();
      var parent = canvas != null ? canvas.transform : buildHints.transform.parent;
      _row = new GameObject("CargoToGoHints", typeof(RectTransform));
      _row.layer = buildHints.layer;
      var rect = (RectTransform)_row.transform;
      rect.SetParent(parent, false);
      // Centered anchors with a bottom-center pivot make the position set in Position the row's
      // bottom middle.
      rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
      rect.pivot = new Vector2(0.5f, 0f);
      var layout = _row.AddComponent<HorizontalLayoutGroup>();
      layout.spacing = 45f;
      layout.childAlignment = TextAnchor.MiddleCenter;
      // Children take their preferred sizes without stretching, and the fitter shrinks the row to
      // its content.
      layout.childControlHeight = layout.childControlWidth = true;
      layout.childForceExpandHeight = layout.childForceExpandWidth = false;
      var fitter = _row.AddComponent<ContentSizeFitter>();
      fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
      fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      var style = new HintStyle(label, key, labelSize, keySize, chip);
      _packHint = AddHint("Pack", style, "Pack cargo", PackKeys(), out _packKey);
      _repackHint = AddHint("Repack", style, "Repack", RepackKeys(), out _repackKey);
      _builtFor = kh;
      ModLog.Info("Key hint bar: added Pack/Repack hints (font " + labelSize + "/" + keySize + ")"
          + (root != null ? " (style copied from '" + root.name + "')." : " (no template hint found, used first text style)."));
      return true;
    }

    /// <summary>
    /// Breadth-first search through the active children for the first one holding exactly two active texts (label and key).
    /// </summary>
    private static Transform FindHintRoot(Transform root)
    {
      var queue = new Queue<Transform>();
      // The root itself is never a candidate; only its descendants are.
      foreach (Transform child in root) queue.Enqueue(child);
      while (queue.Count > 0)
      {
        var t = queue.Dequeue();
        // An inactive branch is skipped together with all of its children.
        if (!t.gameObject.activeInHierarchy) continue;
        var texts = t.GetComponentsInChildren<TMP_Text>(false);
        // Breadth-first order returns the shallowest match. The count includes the object's own
        // text.
        if (texts.Length == 2) return t;
        foreach (Transform child in t) queue.Enqueue(child);
      }

      return null;
    }

    /// <summary>
    /// One hint: a label and a key text inside a chip (with the template's chip image when there is one), padded by a spacer on
    /// each side of the key.
    /// </summary>
    private static GameObject AddHint(string name, HintStyle style, string labelText, string keyText, out TMP_Text keyOut)
    {
      var labelStyle = style.LabelStyle;
      var keyStyle = style.KeyStyle;
      float labelSize = style.LabelSize, keySize = style.KeySize;
      var chipImg = style.ChipImg;
      var hint = NewObj("Hint_" + name, _row.transform);
      var layout = hint.AddComponent<HorizontalLayoutGroup>();
      layout.spacing = 10f;
      layout.childAlignment = TextAnchor.MiddleCenter;
      layout.childControlWidth = layout.childControlHeight = true;
      layout.childForceExpandWidth = layout.childForceExpandHeight = false;

      NewText("Label", hint.transform, labelStyle, labelSize).text = labelText;
      var chip = NewObj("Chip", hint.transform);
      // Without a template chip image, the key is shown with no background.
      if (chipImg != null)
      {
        var bg = chip.AddComponent<Image>();
        bg.sprite = chipImg.sprite;
        bg.type = chipImg.type;
        bg.color = chipImg.color;
        bg.raycastTarget = false;
      }

      var chipLayout = chip.AddComponent<HorizontalLayoutGroup>();
      chipLayout.spacing = 0f;
      chipLayout.childAlignment = TextAnchor.MiddleCenter;
      chipLayout.childControlWidth = chipLayout.childControlHeight = true;
      chipLayout.childForceExpandWidth = chipLayout.childForceExpandHeight = false;
      Spacer(chip.transform, 12f);

      var keyLabel = NewText("Key", chip.transform, keyStyle, keySize);
      keyLabel.text = keyText;
      // The chip gets 12 units of height above the text's preferred height, and the spacers add 12
      // on each side.
      keyLabel.gameObject.AddComponent<LayoutElement>().minHeight = keyLabel.preferredHeight + 12f;
      Spacer(chip.transform, 12f);

      keyOut = keyLabel;
      return hint;
    }

    /// <summary>The text's rendered point size after a mesh update; otherwise the max size when autosize is on, else the
    /// font size property.</summary>
    private static float EffectiveSize(TMP_Text t)
    {
      try
      {
        // The mesh update fills textInfo, so the size actually rendered under autosizing can be
        // read.
        t.ForceMeshUpdate(false, false);
        var info = t.textInfo;
        // A size of 1 or less is treated as not rendered, and the fallback is used.
        if (info != null && info.characterCount > 0 && info.characterInfo != null && info.characterInfo.Length > 0 && info.characterInfo[0].pointSize > 1f)
        {
          return info.characterInfo[0].pointSize;
        }
      }
      catch (Exception e) { ModLog.Verbose("EffectiveSize failed: " + e.Message); }

      return t.enableAutoSizing ? t.fontSizeMax : t.fontSize;
    }

    private static GameObject NewObj(string name, Transform parent)
    {
      // Every part takes the row's layer, which was copied from the build hints.
      var obj = new GameObject(name, typeof(RectTransform)) { layer = _row.layer };
      obj.transform.SetParent(parent, false);
      return obj;
    }

    private static void Spacer(Transform parent, float width)
    {
      var le = NewObj("Spacer", parent).AddComponent<LayoutElement>();
      le.minWidth = le.preferredWidth = width;
    }

    private static TMP_Text NewText(string name, Transform parent, TMP_Text style, float size)
    {
      var text = NewObj(name, parent).AddComponent<TextMeshProUGUI>();
      // the template's font and material; autosize off so fontSize is honored exactly
      text.font = style.font;
      text.fontSharedMaterial = style.fontSharedMaterial;
      text.enableAutoSizing = false;
      text.fontSize = size;
      text.fontStyle = style.fontStyle;
      text.color = style.color;
      text.alignment = TextAlignmentOptions.Center;
      // No wrapping and overflow allowed: a long key name widens the chip instead of breaking into
      // lines.
      text.textWrappingMode = TextWrappingModes.NoWrap;
      text.overflowMode = TextOverflowModes.Overflow;
      // Rich text is off, so angle brackets in a binding string are shown as typed.
      text.richText = false;
      text.raycastTarget = false;
      return text;
    }

    /// <summary>Centered above the bounding box of the build hints' active texts, with a gap of 90% of its height
    /// (at least 10).</summary>
    private static void Position(GameObject buildHints)
    {
      var texts = buildHints.GetComponentsInChildren<TMP_Text>(false);
      // Without active texts the row keeps its last position.
      if (texts.Length == 0) return;
      float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
      var c = new Vector3[4];
      foreach (var t in texts)
      {
        t.rectTransform.GetWorldCorners(c);
        for (int i = 0; i < 4; i++)
        {
          x0 = Mathf.Min(x0, c[i].x); x1 = Mathf.Max(x1, c[i].x);
          y0 = Mathf.Min(y0, c[i].y); y1 = Mathf.Max(y1, c[i].y);
        }
      }

      // Example: texts spanning 40 units in height give a gap of 36; any span below about 11.1
      // gives 10.
      float gap = Mathf.Max(10f, (y1 - y0) * 0.9f);
      // The build hints' z is kept so the row stays in their plane.
      _row.transform.position = new Vector3((x0 + x1) * 0.5f, y1 + gap, buildHints.transform.position.z);
    }

    /// <summary>
    /// The fallback key names appear only when ZInput gives no usable binding.
    /// </summary>
    private static string PackKeys() => "Ctrl + Alt + " + BoundKey("Attack", "Mouse-1");
    private static string RepackKeys() => "Alt + " + BoundKey("Remove", "Mouse-3");

    /// <summary>The action's current binding from ZInput, localized; the fallback when unbound or unavailable.</summary>
    private static string BoundKey(string action, string fallback)
    {
      try
      {
        var input = ZInput.instance;
        if (input != null)
        {
          string s = input.GetBoundKeyString(action, true);
          if (!string.IsNullOrEmpty(s))
          {
            s = global::Localization.instance.Localize(s);
            // A result that still starts with "$" or "[" is treated as unresolved and replaced by
            // the fallback.
            if (!string.IsNullOrEmpty(s) && !s.StartsWith("$") && !s.StartsWith("["))
            {
              return s;
            }
          }
        }
      }
      catch (Exception e) { ModLog.Verbose("BoundKey(" + action + ") failed: " + e.Message); }

      return fallback;
    }

    /// <summary>
    /// Updates the key texts when the bindings changed; only the text is written.
    /// </summary>
    private static void RefreshKeys()
    {
      string packKeys = PackKeys();
      // Each text is written only when its key string changed.
      if (_packKey.text != packKeys) _packKey.text = packKeys;

      string repackKeys = RepackKeys();
      if (_repackKey.text != repackKeys) _repackKey.text = repackKeys;
    }

    /// <summary>Verbose hierarchy dump around the hint texts: every transform with its name, active flag and components.</summary>
    private static void DumpHierarchy(Transform root, Transform tpl, TMP_Text label, TMP_Text key, Image chip)
    {
      int lines = 0;
      ModLog.Verbose("KeyHints dump: template=" + (tpl != null ? tpl.name : "none") + " label=" + label.name
          + " key=" + key.name + " chipImage=" + (chip != null ? chip.name : "none"));
      Walk(root, 0, ref lines);
    }

    private static void Walk(Transform t, int depth, ref int lines)
    {
      if (lines++ > 150) return; // caps the dump's length
      var tmp = t.GetComponent<TMP_Text>();
      var comps = new List<string>();
      foreach (var c in t.GetComponents<Component>())
      {
        // Missing components come back as null and are skipped.
        if (c != null) comps.Add(c.GetType().Name);
      }

      ModLog.Verbose("KeyHints dump: " + new string('.', depth) + t.name + " active=" + t.gameObject.activeSelf
          + " [" + string.Join(",", comps.ToArray()) + "]" + (tmp != null ? " text='" + tmp.text + "'" : ""));
      foreach (Transform child in t) Walk(child, depth + 1, ref lines);
    }
  }
}
