/*
 * Draws floating damage numbers and per-enemy health bars in a Unity scene.
 * HealthBarCoordinator.OnHeroHealthChanged takes a HealthManager's hp before and after a change.
 * When hp dropped it asks DamageTextManager for a rising, fading number, then adds, keeps or swaps
 * an EnemyHealthBar or BossHealthBar component on the target according to the Plugin config
 * thresholds. Each HealthBarView builds its own canvas, polls hp every frame and hides itself
 * after a delay; boss bars are stacked on screen through BossHealthBarManager. Bar labels read
 * DamageTextManager.SharedFont, which is only set once a manager has run Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using GlobalEnums;
using System.Reflection;

namespace HealthbarPlugin
{
    #region Damage Text Manager
    /// <summary>
    /// Singleton pool of world-space damage labels, animated in Update and reused instead of being
    /// created per hit.
    /// </summary>
    public sealed class DamageTextManager : MonoBehaviour
    {
        public static DamageTextManager Instance { get; private set; }
        /// <summary>
        /// Set in Awake and also used by health bar number and name labels, so it is null until a
        /// manager exists.
        /// </summary>
        public static Font SharedFont { get; private set; }

        /// <summary>
        /// Hard cap on pooled labels; once all are busy, the oldest one is restarted for the new
        /// hit.
        /// </summary>
        private const int MaximumActiveTexts = 32;
        /// <summary>
        /// World units a label climbs over its whole lifetime.
        /// </summary>
        private const float RiseDistance = 1.4f;

        /// <summary>
        /// One pooled label; Active marks it as animating, and StartedAt picks the victim when the
        /// pool is full.
        /// </summary>
        private sealed class Slot
        {
            internal GameObject Root;
            internal Text Label;
            internal Vector3 StartPosition;
            internal float StartedAt;
            internal float Duration;
            internal bool Active;
        }

        /// <summary>
        /// Grows lazily up to the cap and is only emptied in OnDestroy.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>(MaximumActiveTexts);

        /// <summary>
        /// A second manager destroys its whole GameObject, so the first Instance and its font stay
        /// in use.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Instance = this;
            SharedFont = LoadFont();
        }

        /// <summary>
        /// Ignores zero or negative damage. Assigning the colour again restores the alpha that
        /// Update faded on a reused slot. With the sign option, damage 12 shows as "-12". An
        /// unparsable colour string falls back to crimson.
        /// </summary>
        public void ShowDamageText(Vector3 worldPosition, int damage)
        {
            if (damage <= 0 || !Plugin.ShowDamageText.Value) return;
            Slot slot = AcquireSlot();
            // Starts one unit above the hit point so the number clears the target's origin.
            slot.StartPosition = worldPosition + Vector3.up;
            slot.StartedAt = Time.unscaledTime;
            slot.Duration = Plugin.DamageTextDuration.Value;
            slot.Active = true;
            slot.Label.text = Plugin.DamageTextUseSign.Value ? "-" + damage : damage.ToString();
            slot.Label.fontSize = Plugin.DamageTextFontSize.Value;
            slot.Label.color = HealthBarView.ParseColor(Plugin.DamageTextColor.Value, new Color(.86f, .08f, .24f, 1f));
            slot.Root.transform.position = slot.StartPosition;
            slot.Root.SetActive(true);
        }

        /// <summary>
        /// Hides every label but keeps the objects for reuse; Root may already be a destroyed Unity
        /// object during teardown, hence the null check.
        /// </summary>
        public void ClearAllDamageTexts()
        {
            foreach (Slot slot in slots)
            {
                slot.Active = false;
                if (slot.Root != null) slot.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Uses unscaled time so labels keep animating while time scale is changed or paused.
        /// Example: duration 1 s, 0.25 s elapsed gives progress 0.25, so the label sits 0.35 units
        /// up at alpha 0.75.
        /// </summary>
        private void Update()
        {
            float now = Time.unscaledTime;
            foreach (Slot slot in slots)
            {
                if (!slot.Active) continue;
                // The 0.01 floor avoids dividing by a zero or negative configured duration; such
                // labels finish on the next frame.
                float progress = Mathf.Clamp01((now - slot.StartedAt) / Mathf.Max(0.01f, slot.Duration));
                slot.Root.transform.position = slot.StartPosition + Vector3.up * (RiseDistance * progress);
                Color color = slot.Label.color;
                color.a = 1f - progress;
                slot.Label.color = color;
                if (progress >= 1f)
                {
                    slot.Active = false;
                    slot.Root.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The static fields are cleared only when this object is the live instance, so a duplicate
        /// destroyed in Awake does not wipe the real manager's references.
        /// </summary>
        private void OnDestroy()
        {
            ClearAllDamageTexts();
            slots.Clear();
            if (Instance == this)
            {
                Instance = null;
                SharedFont = null;
            }
        }

        /// <summary>
        /// Order of choice is a free slot, then a new slot while under the cap, then the slot with
        /// the earliest StartedAt. That last one is overwritten mid-animation.
        /// </summary>
        private Slot AcquireSlot()
        {
            foreach (Slot slot in slots) if (!slot.Active) return slot;
            if (slots.Count < MaximumActiveTexts)
            {
                Slot created = CreateSlot(slots.Count);
                slots.Add(created);
                return created;
            }
            Slot oldest = slots[0];
            for (int i = 1; i < slots.Count; i++) if (slots[i].StartedAt < oldest.StartedAt) oldest = slots[i];
            return oldest;
        }

        /// <summary>
        /// The 0.01 scale makes the 500x140 label span 5 by 1.4 world units. Sorting order 110
        /// draws it above the bars' 100. Parenting under the manager means the slot is destroyed
        /// with it.
        /// </summary>
        private Slot CreateSlot(int index)
        {
            GameObject root = new GameObject("DamageText." + index, typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            root.transform.localScale = Vector3.one * .01f;
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 110;
            GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(Text));
            RectTransform rect = labelObject.GetComponent<RectTransform>();
            rect.SetParent(root.transform, false);
            rect.sizeDelta = new Vector2(500f, 140f);
            Text label = labelObject.GetComponent<Text>();
            label.font = SharedFont;
            label.alignment = TextAnchor.MiddleCenter;
            label.fontStyle = FontStyle.Bold;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Stays hidden until ShowDamageText fills and activates it.
            root.SetActive(false);
            return new Slot { Root = root, Label = label };
        }

        /// <summary>
        /// Tries each built-in font name in turn, swallowing the UnityException thrown for a
        /// missing one. It then falls back to any loaded Font and returns null if none is loaded.
        /// </summary>
        private static Font LoadFont()
        {
            string[] builtIns = { "LegacyRuntime.ttf", "Arial.ttf" };
            foreach (string name in builtIns)
            {
                try
                {
                    Font font = Resources.GetBuiltinResource<Font>(name);
                    if (font != null) return font;
                }
                catch (UnityException)
                {
                }
            }
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            return fonts.Length > 0 ? fonts[0] : null;
        }
    }
    #endregion // Damage Text Manager

    #region Health Bar Components
    internal static class HealthBarCoordinator
    {
        /// <summary>
        /// A heal gives negative damage, so no number is shown. Maximum takes the larger of both hp
        /// values and any existing view's MaxHealth. Example: 120 to 100 with a boss threshold of
        /// 100 gives maximum 120, so a boss bar is used.
        /// </summary>
        internal static void OnHeroHealthChanged(HealthManager target, int beforeHealth, int afterHealth)
        {
            int damage = beforeHealth - afterHealth;
            if (damage > 0 && Plugin.ShowDamageText.Value && DamageTextManager.Instance != null)
                DamageTextManager.Instance.ShowDamageText(target.transform.position, damage);

            int maximum = Mathf.Max(beforeHealth, afterHealth);
            var enemyView = target.GetComponent<EnemyHealthBar>();
            var bossView = target.GetComponent<BossHealthBar>();
            if (enemyView != null) maximum = Mathf.Max(maximum, enemyView.MaxHealth);
            if (bossView != null) maximum = Mathf.Max(maximum, bossView.MaxHealth);
            // Targets whose maximum is zero or above the BossMaxHealth cap lose any bar they had.
            if (maximum <= 0 || maximum > Plugin.BossMaxHealth.Value)
            {
                RemoveView(enemyView);
                RemoveView(bossView);
                return;
            }

            // The test is strictly greater, so a maximum equal to the threshold still gets an
            // enemy bar.
            bool boss = maximum > Plugin.BossHealthThreshold.Value;
            if (boss ? !Plugin.ShowBossHealthBar.Value : !Plugin.ShowEnemyHealthBar.Value)
            {
                RemoveView(enemyView);
                RemoveView(bossView);
                return;
            }

            // Only one style is kept per target; the other style's component is removed before the
            // chosen one is reused or added.
            HealthBarView selected;
            if (boss)
            {
                RemoveView(enemyView);
                selected = bossView != null ? bossView : target.gameObject.AddComponent<BossHealthBar>();
            }
            else
            {
                RemoveView(bossView);
                selected = enemyView != null ? enemyView : target.gameObject.AddComponent<EnemyHealthBar>();
            }

            // Initialize can only raise the stored maximum. A hit reveals the bar and restarts its
            // hide timer, while a heal only updates the numbers without showing the bar.
            selected.Initialize(target, maximum);
            if (damage > 0) selected.OnDamageTaken(); else selected.RefreshValues();
        }

        /// <summary>
        /// Includes inactive objects, then restacks boss bars once all views are refreshed.
        /// </summary>
        internal static void RefreshAllViews()
        {
            var enemyViews = UnityEngine.Object.FindObjectsByType<EnemyHealthBar>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var bossViews = UnityEngine.Object.FindObjectsByType<BossHealthBar>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var view in enemyViews) RefreshView(view);
            foreach (var view in bossViews) RefreshView(view);
            BossHealthBarManager.RefreshLayout();
        }

        internal static void RemoveAllViews()
        {
            var enemyViews = UnityEngine.Object.FindObjectsByType<EnemyHealthBar>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var bossViews = UnityEngine.Object.FindObjectsByType<BossHealthBar>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var view in enemyViews) RemoveView(view);
            foreach (var view in bossViews) RemoveView(view);
        }

        /// <summary>
        /// The view is removed when its HealthManager is gone, its style is turned off, or its
        /// maximum exceeds the cap. Otherwise it is either swapped for the other style or rebuilt
        /// in place so new sizes and colours apply.
        /// </summary>
        private static void RefreshView(HealthBarView view)
        {
            if (view == null || view.Manager == null)
            {
                RemoveView(view);
                return;
            }

            int maximum = Mathf.Max(view.MaxHealth, view.Manager.hp);
            bool boss = maximum > Plugin.BossHealthThreshold.Value;
            if ((boss ? !Plugin.ShowBossHealthBar.Value : !Plugin.ShowEnemyHealthBar.Value) || maximum > Plugin.BossMaxHealth.Value)
            {
                RemoveView(view);
                return;
            }
            // When the threshold moves a target across styles, a fresh component replaces the old
            // one and is shown again only if the old bar was visible.
            if (view.BossStyle != boss)
            {
                HealthManager manager = view.Manager;
                bool wasVisible = view.IsDisplayed;
                RemoveView(view);
                HealthBarView replacement = boss ? (HealthBarView)manager.gameObject.AddComponent<BossHealthBar>()
                    : manager.gameObject.AddComponent<EnemyHealthBar>();
                replacement.Initialize(manager, maximum);
                if (wasVisible) replacement.OnDamageTaken();
                return;
            }
            view.RecreateHealthBar();
        }

        /// <summary>
        /// Hiding first lets a boss bar trigger a layout refresh. Disabling stops Update and
        /// LateUpdate for the rest of the frame, because Destroy is deferred; OnDestroy then
        /// unregisters the bar and removes its canvas.
        /// </summary>
        private static void RemoveView(HealthBarView view)
        {
            if (view == null) return;
            view.HideImmediately();
            view.enabled = false;
            UnityEngine.Object.Destroy(view);
        }
    }

    /// <summary>
    /// Shared bar logic; subclasses only choose the style, which decides world-space or
    /// screen-overlay UI.
    /// </summary>
    public abstract class HealthBarView : MonoBehaviour
    {
        public HealthManager Manager => healthManager;
        public int MaxHealth => maximumHealth;
        public bool BossStyle => IsBossStyle;
        public bool IsDisplayed => uiRoot != null && uiRoot.activeSelf;

        /// <summary>
        /// Height above the target's origin; enemy bars replace this default in CacheWorldOffset.
        /// </summary>
        private float worldOffsetY = 1.5f;
        private HealthManager healthManager;
        /// <summary>
        /// Only ever raised, in Initialize, RecordMaxHealth, EnsureInitialized and RefreshValues,
        /// so the bar never rescales downward.
        /// </summary>
        private int maximumHealth;
        private int lastHealth;
        /// <summary>
        /// Unscaled time at which Update hides the bar.
        /// </summary>
        private float hideAt;
        /// <summary>
        /// Set by the first hit; Start hides the UI of bars that were added but never hit.
        /// </summary>
        private bool activated;

        private GameObject uiRoot;
        private RectTransform panelRect;
        private Image backgroundImage;
        private Image fillImage;
        private Text healthText;
        private Text nameText;

        protected abstract bool IsBossStyle { get; }

        /// <summary>
        /// A null manager is ignored. Syncing lastHealth stops Update from refreshing again at
        /// once. Enemy offsets are cached before EnsureUi so the new canvas is placed at the right
        /// height.
        /// </summary>
        public void Initialize(HealthManager manager, int observedMaximum)
        {
            if (manager == null) return;
            healthManager = manager;
            maximumHealth = Mathf.Max(maximumHealth, observedMaximum);
            lastHealth = manager.hp;
            if (!IsBossStyle) CacheWorldOffset();
            EnsureUi();
            RefreshValues();
        }

        public void RecordMaxHealth(int health)
        {
            maximumHealth = Mathf.Max(maximumHealth, health);
            RefreshValues();
        }

        /// <summary>
        /// Falls back to EnsureInitialized when Initialize was never called. A dead target is
        /// hidden instead of shown. Each hit pushes the hide time: with a 3 s delay at time 10 the
        /// bar hides at 13 unless hit again.
        /// </summary>
        public void OnDamageTaken()
        {
            EnsureInitialized();
            if (healthManager == null || healthManager.hp <= 0)
            {
                HideImmediately();
                return;
            }

            activated = true;
            SetVisible(true);
            hideAt = Time.unscaledTime + Plugin.HealthBarHideDelay.Value;
            RefreshValues();
        }

        /// <summary>
        /// The canvas is rebuilt so config changes apply. It stays visible only if it was visible
        /// before and its style is still enabled.
        /// </summary>
        public void RecreateHealthBar()
        {
            bool wasVisible = IsDisplayed;
            DestroyUi();
            EnsureUi();
            RefreshValues();
            SetVisible(wasVisible && IsStyleEnabled());
        }

        /// <summary>
        /// Example: hp 30 of 120 gives fill 0.25 and text "30/120"; negative hp shows as 0. Hp
        /// above the stored maximum raises it only up to the cap, and beyond that the ratio clamps
        /// to 1. Enemy numbers can switch to white below 49% so they stay readable. Reaching zero
        /// hp hides the bar.
        /// </summary>
        public void RefreshValues()
        {
            if (healthManager == null || fillImage == null) return;
            int current = healthManager.hp;
            if (current > maximumHealth && current <= Plugin.BossMaxHealth.Value) maximumHealth = current;
            float ratio = maximumHealth > 0 ? Mathf.Clamp01((float)current / maximumHealth) : 0f;
            fillImage.fillAmount = ratio;
            if (healthText != null)
            {
                healthText.text = $"{Mathf.Max(0, current)}/{maximumHealth}";
                healthText.color = !IsBossStyle && Plugin.HealthBarNumbersAutoWhiteOnLowHealth.Value && ratio < .49f
                    ? Color.white
                    : ParseColor(IsBossStyle ? Plugin.BossHealthBarNumbersColor.Value : Plugin.HealthBarNumbersColor.Value, Color.white);
            }
            if (current <= 0) HideImmediately();
        }

        public void HideImmediately()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Only boss bars are stacked. Each slot steps by bar height plus 54 reference pixels from
        /// a 42-pixel edge margin. Example: height 20 puts index 0 at 42 and index 1 at 116, moving
        /// up from the bottom edge or down from the top edge.
        /// </summary>
        public void ApplyManagedPosition(int visibleIndex)
        {
            if (!IsBossStyle || panelRect == null) return;
            bool bottom = Plugin.BossHealthBarBottomPosition.Value;
            panelRect.anchorMin = bottom ? new Vector2(.5f, 0f) : new Vector2(.5f, 1f);
            panelRect.anchorMax = panelRect.anchorMin;
            panelRect.pivot = bottom ? new Vector2(.5f, 0f) : new Vector2(.5f, 1f);
            float direction = bottom ? 1f : -1f;
            float step = Plugin.BossHealthBarHeight.Value + 54f;
            panelRect.anchoredPosition = new Vector2(0f, direction * (42f + visibleIndex * step));
        }
        #endregion // Health Bar Components

        #region Lifecycle
        /// <summary>
        /// Bars created without a hit, such as after a heal, start hidden.
        /// </summary>
        private void Start()
        {
            EnsureInitialized();
            if (uiRoot != null && !activated) uiRoot.SetActive(false);
        }

        /// <summary>
        /// Polls hp so changes made outside the coordinator still update the fill. Uses unscaled
        /// time for the hide timeout.
        /// </summary>
        private void Update()
        {
            if (healthManager == null) return;
            int current = healthManager.hp;
            if (current != lastHealth)
            {
                lastHealth = current;
                RefreshValues();
            }
            if (IsDisplayed && Time.unscaledTime >= hideAt) SetVisible(false);
        }

        /// <summary>
        /// The canvas is not parented to the enemy, so it is moved after the enemy's own Update
        /// each frame. Its rotation is reset so it stays upright.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsBossStyle && IsDisplayed && uiRoot != null && healthManager != null)
            {
                uiRoot.transform.position = healthManager.transform.position + Vector3.up * worldOffsetY;
                uiRoot.transform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// The canvas is a separate root object, so it has to be destroyed here or it would outlive
        /// the bar.
        /// </summary>
        private void OnDestroy()
        {
            if (IsBossStyle) BossHealthBarManager.Unregister(this as BossHealthBar);
            DestroyUi();
        }
        #endregion // Lifecycle

        /// <summary>
        /// Recovers the manager from this GameObject when Initialize was skipped and seeds the
        /// maximum from current hp.
        /// </summary>
        private void EnsureInitialized()
        {
            if (healthManager == null) healthManager = GetComponent<HealthManager>();
            if (healthManager != null)
            {
                maximumHealth = Mathf.Max(maximumHealth, healthManager.hp);
                lastHealth = healthManager.hp;
            }
            EnsureUi();
        }

        /// <summary>
        /// Does nothing while UI exists or without a manager. New UI starts hidden; for a boss this
        /// also triggers a layout refresh.
        /// </summary>
        private void EnsureUi()
        {
            if (uiRoot != null || healthManager == null) return;
            if (IsBossStyle)
            {
                CreateBossUi();
                BossHealthBarManager.Register(this as BossHealthBar);
            }
            else
            {
                CreateEnemyUi();
            }
            SetVisible(false);
        }

        /// <summary>
        /// A world-space canvas at 0.01 scale, so a configured width of 100 spans one world unit.
        /// It is placed once here and then kept in place by LateUpdate.
        /// </summary>
        private void CreateEnemyUi()
        {
            uiRoot = new GameObject("EnemyHealthBar.Canvas", typeof(RectTransform), typeof(Canvas));
            Canvas canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 100;
            uiRoot.transform.localScale = Vector3.one * .01f;
            uiRoot.transform.position = healthManager.transform.position + Vector3.up * worldOffsetY;

            panelRect = CreatePanel(uiRoot.transform, Plugin.HealthBarWidth.Value, Plugin.HealthBarHeight.Value);
            ConfigureImages(false);
            CreateHealthText(false);
        }

        /// <summary>
        /// The overlay scales from a 1920x1080 reference, weighting width and height equally.
        /// </summary>
        private void CreateBossUi()
        {
            uiRoot = new GameObject("BossHealthBar.Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            Canvas canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = .5f;

            panelRect = CreatePanel(uiRoot.transform, Plugin.BossHealthBarWidth.Value, Plugin.BossHealthBarHeight.Value);
            ConfigureImages(true);
            CreateBossName();
            CreateHealthText(true);
        }

        /// <summary>
        /// Centred panel whose size comes from config; background, fill and text are children of
        /// it.
        /// </summary>
        private RectTransform CreatePanel(Transform parent, float width, float height)
        {
            GameObject panelObject = new GameObject("Panel", typeof(RectTransform));
            RectTransform rect = panelObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            return rect;
        }

        /// <summary>
        /// A custom texture wins and is drawn untinted. Otherwise the rounded sprite, or a solid
        /// one if that is null, is tinted with the configured colour. The fill fills horizontally
        /// from the left, with fillAmount set later by RefreshValues. Enemy fills get only top and
        /// bottom margins. Scale mode 2 preserves the custom texture's aspect.
        /// </summary>
        private void ConfigureImages(bool boss)
        {
            Sprite fallbackBackground = TextureResources.GetRoundedSprite(boss);
            Sprite customBackground = boss ? CustomTextureManager.GetBossBackgroundTexture() : CustomTextureManager.GetEnemyBackgroundTexture();
            GameObject backgroundObject = new GameObject("Background", typeof(RectTransform), typeof(Image));
            RectTransform backgroundRect = backgroundObject.GetComponent<RectTransform>();
            backgroundRect.SetParent(panelRect, false);
            Stretch(backgroundRect, 0f, 0f, 0f, 0f);
            backgroundImage = backgroundObject.GetComponent<Image>();
            backgroundImage.sprite = customBackground != null ? customBackground : fallbackBackground ?? TextureResources.SolidSprite;
            backgroundImage.color = customBackground != null ? Color.white : ParseColor(boss ? Plugin.BossHealthBarBackgroundColor.Value : Plugin.HealthBarBackgroundColor.Value, new Color(0f, 0f, 0f, .5f));
            backgroundImage.raycastTarget = false;
            backgroundImage.preserveAspect = customBackground != null && Plugin.CustomTextureScaleMode.Value == 2;

            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            RectTransform fillRect = fillObject.GetComponent<RectTransform>();
            fillRect.SetParent(backgroundRect, false);
            float topMargin = boss ? Plugin.BossHealthBarFillMarginTop.Value : Plugin.HealthBarFillMarginTop.Value;
            float bottomMargin = boss ? Plugin.BossHealthBarFillMarginBottom.Value : Plugin.HealthBarFillMarginBottom.Value;
            float leftMargin = boss ? Plugin.BossHealthBarFillMarginLeft.Value : 0f;
            float rightMargin = boss ? Plugin.BossHealthBarFillMarginRight.Value : 0f;
            Stretch(fillRect, leftMargin, rightMargin, topMargin, bottomMargin);

            fillImage = fillObject.GetComponent<Image>();
            Sprite customFill = boss ? CustomTextureManager.GetBossHealthBarTexture() : CustomTextureManager.GetEnemyHealthBarTexture();
            fillImage.sprite = customFill != null ? customFill : fallbackBackground ?? TextureResources.SolidSprite;
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            fillImage.fillOrigin = 0;
            fillImage.fillAmount = 1f;
            fillImage.color = customFill != null ? Color.white : ParseColor(boss ? Plugin.BossHealthBarFillColor.Value : Plugin.HealthBarFillColor.Value, Color.white);
            fillImage.raycastTarget = false;
            fillImage.preserveAspect = customFill != null && Plugin.CustomTextureScaleMode.Value == 2;
        }

        /// <summary>
        /// Skipped when numbers are off, which leaves healthText null for RefreshValues. Enemy
        /// numbers outside the bar sit half the bar height plus the offset times 100 above the
        /// centre, matching the 0.01 canvas scale. Example: height 20 and offset 0.2 give y 30.
        /// </summary>
        private void CreateHealthText(bool boss)
        {
            bool visible = boss ? Plugin.ShowBossHealthBarNumbers.Value : Plugin.ShowHealthBarNumbers.Value;
            if (!visible) return;
            GameObject textObject = new GameObject("Health", typeof(RectTransform), typeof(Text));
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.SetParent(panelRect, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(panelRect.sizeDelta.x, 60f);
            float y = 0f;
            if (!boss && !Plugin.HealthBarNumbersInsideBar.Value) y = panelRect.sizeDelta.y * .5f + Plugin.HealthBarNumbersVerticalOffset.Value * 100f;
            rect.anchoredPosition = new Vector2(0f, y);
            healthText = textObject.GetComponent<Text>();
            healthText.font = DamageTextManager.SharedFont;
            healthText.fontSize = boss ? 24 : Plugin.HealthBarNumbersFontSize.Value;
            healthText.alignment = TextAnchor.MiddleCenter;
            healthText.raycastTarget = false;
            healthText.horizontalOverflow = HorizontalWrapMode.Overflow;
            healthText.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// Placed above the boss panel by half its height plus 28 reference pixels.
        /// </summary>
        private void CreateBossName()
        {
            GameObject nameObject = new GameObject("Name", typeof(RectTransform), typeof(Text));
            RectTransform rect = nameObject.GetComponent<RectTransform>();
            rect.SetParent(panelRect, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(panelRect.sizeDelta.x, 50f);
            rect.anchoredPosition = new Vector2(0f, panelRect.sizeDelta.y * .5f + 28f);
            nameText = nameObject.GetComponent<Text>();
            nameText.font = DamageTextManager.SharedFont;
            nameText.fontSize = 28;
            nameText.alignment = TextAnchor.MiddleCenter;
            nameText.color = ParseColor(Plugin.BossHealthBarNameColor.Value, Color.white);
            nameText.raycastTarget = false;
            nameText.text = ResolveDisplayName();
        }

        /// <summary>
        /// Looks for EnemyDeathEffects on this object, then its children, then its parents. It
        /// reads the private journalRecord field by reflection and takes that record's public
        /// DisplayName. Any exception is logged at debug level. The fallback turns an object name
        /// like "Big_Beetle(Clone)" into "Big Beetle".
        /// </summary>
        private string ResolveDisplayName()
        {
            try
            {
                EnemyDeathEffects effects = GetComponent<EnemyDeathEffects>();
                if (effects == null) effects = GetComponentInChildren<EnemyDeathEffects>();
                if (effects == null) effects = GetComponentInParent<EnemyDeathEffects>();
                FieldInfo recordField = effects != null ? AccessTools.Field(effects.GetType(), "journalRecord") : null;
                object record = recordField?.GetValue(effects);
                PropertyInfo nameProperty = record?.GetType().GetProperty("DisplayName", BindingFlags.Instance | BindingFlags.Public);
                string value = nameProperty?.GetValue(record, null)?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch (Exception exception)
            {
                Plugin.logger?.LogDebug("无法读取敌人本地化名称: " + exception.Message);
            }
            return gameObject.name.Replace("(Clone)", string.Empty).Replace('_', ' ').Trim();
        }

        /// <summary>
        /// Uses the first renderer on this object or its children. Example: half-height 2 gives an
        /// offset of 2.5, clamped to the range 1 to 6.
        /// </summary>
        private void CacheWorldOffset()
        {
            Renderer renderer = GetComponentInChildren<Renderer>();
            if (renderer != null) worldOffsetY = Mathf.Clamp(renderer.bounds.extents.y + .5f, 1f, 6f);
        }

        private bool IsStyleEnabled()
        {
            return IsBossStyle ? Plugin.ShowBossHealthBar.Value : Plugin.ShowEnemyHealthBar.Value;
        }

        /// <summary>
        /// Boss layout is refreshed only when visibility actually changes, not on every call.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (uiRoot == null) return;
            bool changed = uiRoot.activeSelf != visible;
            uiRoot.SetActive(visible);
            if (changed && IsBossStyle) BossHealthBarManager.RefreshLayout();
        }

        /// <summary>
        /// Clearing the references lets EnsureUi rebuild and makes RefreshValues return early while
        /// no UI exists.
        /// </summary>
        private void DestroyUi()
        {
            if (uiRoot != null) Destroy(uiRoot);
            uiRoot = null;
            panelRect = null;
            backgroundImage = null;
            fillImage = null;
            healthText = null;
            nameText = null;
        }

        /// <summary>
        /// Fills the parent, inset by each margin; right and top insets are negated because
        /// offsetMax is measured from the top-right corner.
        /// </summary>
        private static void Stretch(RectTransform rect, float left, float right, float top, float bottom)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Accepts HTML colour strings such as "#FF0000" or colour names; anything unparsable
        /// yields the fallback.
        /// </summary>
        internal static Color ParseColor(string value, Color fallback)
        {
            Color parsed;
            return ColorUtility.TryParseHtmlString(value, out parsed) ? parsed : fallback;
        }
    }

    public sealed class EnemyHealthBar : HealthBarView
    {
        protected override bool IsBossStyle => false;
    }

    public sealed class BossHealthBar : HealthBarView
    {
        protected override bool IsBossStyle => true;
    }
}
