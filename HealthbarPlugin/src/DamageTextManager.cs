/*
 * Shows damage numbers as world-space text that rise and fade, drawn from a pool of at most 32
 * reusable text objects. ShowDamageText takes a slot, positions it and sets its text, colour and
 * size from settings. Update then drives Tick, which moves and fades each active slot and returns
 * it to the pool when its time is up. A single registered instance owns the pool and the shared
 * font, and hits that land in the same frame at nearly the same spot are spread sideways so they
 * do not overlap.
 */
using System.Collections.Generic;
using BepInEx;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace HealthbarPlugin
{
    public sealed class DamageTextManager : MonoBehaviour
    {
        /// <summary>
        /// One pooled number: StartPosition and StartedAt anchor the animation, and Alpha is the
        /// colour's alpha when shown, which Tick fades to zero.
        /// </summary>
        private sealed class Slot
        {
            internal GameObject Root;
            internal Text Label;
            internal Vector3 StartPosition;
            internal float StartedAt;
            internal float Duration;
            internal float Alpha;
        }

        private const int MaximumActiveTexts = 32;
        private const float RiseDistance = 1.4f;

        /// <summary>
        /// Slots are appended at the end, so First is always the oldest and the first to be taken
        /// when the pool is full.
        /// </summary>
        private readonly LinkedList<Slot> active = new LinkedList<Slot>();
        /// <summary>
        /// Holds detached nodes so that reuse allocates neither a slot nor a list node.
        /// </summary>
        private readonly Stack<LinkedListNode<Slot>> available = new Stack<LinkedListNode<Slot>>(MaximumActiveTexts);
        private string colorSetting;
        private Color color;
        /// <summary>
        /// lastFrame, burst and lastPosition detect several hits in one frame at almost one spot;
        /// -1 means no previous hit.
        /// </summary>
        private int lastFrame = -1;
        private int burst;
        private Vector3 lastPosition;

        public static DamageTextManager Instance { get; private set; }
        public static Font SharedFont { get; private set; }

        private void Awake()
        {
            // A second instance destroys its own GameObject, so only the first keeps the pool and
            // the static font.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            SharedFont = LoadFont();
        }

        public void ShowDamageText(Vector3 worldPosition, int damage)
        {
            if (!Plugin.Ready || damage <= 0 || !Plugin.ShowDamageText.Value) return;
            Slot slot = AcquireSlot();
            int frame = Time.frameCount;
            // A hit counts as part of a burst only in the same frame and within 0.5 units (squared
            // distance below 0.25) of the previous hit.
            burst = lastFrame == frame && (worldPosition - lastPosition).sqrMagnitude < 0.25f ? burst + 1 : 0;
            lastPosition = worldPosition;
            lastFrame = frame;
            // Offsets alternate right and left and grow, then repeat: burst 1..7 gives +1, -1, +2,
            // -2, +3, -3, +1.
            float side = burst == 0 ? 0f : ((burst % 2 == 1 ? 1f : -1f) * (1 + (burst - 1) / 2 % 3));

            // Raised one unit above the hit and shifted in proportion to font size; at size 55 a
            // side of 2 moves it 1.7 units right.
            slot.StartPosition = worldPosition + Vector3.up + Vector3.right * (side * Plugin.DamageTextFontSize.Value * 0.85f / 55f);
            slot.StartedAt = Time.unscaledTime;
            slot.Duration = Plugin.DamageTextDuration.Value;
            slot.Label.text = Plugin.DamageTextUseSign.Value ? "-" + damage : damage.ToString();
            slot.Label.fontSize = Plugin.DamageTextFontSize.Value;
            // The colour string is parsed again only when the setting changes, with a fixed colour
            // passed in as the default.
            if (colorSetting == null || colorSetting != Plugin.DamageTextColor.Value)
            {
                colorSetting = Plugin.DamageTextColor.Value;
                color = HealthBarView.ParseColor(colorSetting, new Color(0.86f, 0.08f, 0.24f, 1f));
            }
            slot.Alpha = color.a;
            slot.Label.color = color;
            slot.Root.transform.position = slot.StartPosition;
            if (!slot.Root.activeSelf) slot.Root.SetActive(true);
        }

        public void ClearAllDamageTexts()
        {
            while (active.First != null) Recycle(active.First);
            // Stops the next hit from continuing a burst that belongs to cleared texts.
            lastFrame = -1;
        }

        private void Update()
        {
            if (active.Count > 0) Tick(Time.unscaledTime);
        }

        /// <summary>
        /// Takes the time as a parameter, and progress runs from 0 to 1 over each slot's own
        /// duration.
        /// </summary>
        internal void Tick(float now)
        {
            if (!Plugin.ShowDamageText.Value) { ClearAllDamageTexts(); return; }
            LinkedListNode<Slot> node = active.First;
            while (node != null)
            {
                // Next is saved first because Recycle unlinks the current node.
                LinkedListNode<Slot> next = node.Next;
                Slot slot = node.Value;
                float progress = Mathf.Clamp01((now - slot.StartedAt) / slot.Duration);
                // Slots whose objects were destroyed outside this class are also sent back to the
                // pool here.
                if (progress >= 1f || slot.Root == null || slot.Label == null) { Recycle(node); node = next; continue; }
                slot.Root.transform.position = slot.StartPosition + Vector3.up * (RiseDistance * progress);
                Color fading = slot.Label.color;
                // Alpha falls linearly; halfway through the duration an opaque label is at alpha
                // 0.5.
                fading.a = slot.Alpha * (1f - progress);
                slot.Label.color = fading;
                node = next;
            }
        }

        private void OnDisable() { ClearAllDamageTexts(); }

        private void OnDestroy()
        {
            ClearAllDamageTexts();
            available.Clear();
            // Only the registered instance clears the statics, so a destroyed duplicate leaves
            // them alone.
            if (Instance == this) { Instance = null; SharedFont = null; }
        }

        private void Recycle(LinkedListNode<Slot> node)
        {
            active.Remove(node);
            if (node.Value.Root != null) node.Value.Root.SetActive(false);
            // The same node object goes back on the stack, which AcquireSlot later relinks.
            available.Push(node);
        }

        /// <summary>
        /// Uses a free node first, then a new slot while the pool is below its limit, and otherwise
        /// takes the oldest visible number.
        /// </summary>
        private Slot AcquireSlot()
        {
            LinkedListNode<Slot> node;
            if (available.Count > 0) node = available.Pop();
            else if (active.Count < MaximumActiveTexts) node = new LinkedListNode<Slot>(CreateSlot(active.Count));
            else { node = active.First; active.RemoveFirst(); }
            // A reused slot whose objects were destroyed is rebuilt, and a surviving root is
            // destroyed so that no orphaned object is left behind.
            if (node.Value.Root == null || node.Value.Label == null)
            {
                if (node.Value.Root != null) Destroy(node.Value.Root);
                node.Value = CreateSlot(active.Count + available.Count);
            }
            active.AddLast(node);
            return node.Value;
        }

        private Slot CreateSlot(int index)
        {
            var root = new GameObject("DamageText." + index, typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            // At scale 0.01 the 500 by 140 label spans 5 by 1.4 world units.
            root.transform.localScale = Vector3.one * 0.01f;
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 110;

            var textObject = new GameObject("Label", typeof(RectTransform), typeof(Text));
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.SetParent(root.transform, false);
            rect.sizeDelta = new Vector2(500f, 140f);
            Text text = textObject.GetComponent<Text>();
            text.font = SharedFont;
            text.alignment = TextAnchor.MiddleCenter;
            text.fontStyle = FontStyle.Bold;
            // Raycasts are turned off so the number does not catch UI input, and overflow keeps
            // long numbers from wrapping or clipping.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // Each slot stays hidden until ShowDamageText turns it on.
            root.SetActive(false);
            return new Slot { Root = root, Label = text };
        }

        private static Font LoadFont()
        {
            // Tries each built-in font name in order, skipping those that throw UnityException,
            // and then falls back to any loaded Font, or null if none is loaded.
            foreach (string name in new[] { "LegacyRuntime.ttf", "Arial.ttf" })
            {
                try
                {
                    Font font = Resources.GetBuiltinResource<Font>(name);
                    if (font != null) return font;
                }
                catch (UnityException) { }
            }
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            return fonts.Length > 0 ? fonts[0] : null;
        }
    }
}
