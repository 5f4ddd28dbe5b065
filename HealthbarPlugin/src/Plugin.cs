/*
 * The plug-in's start, run by the BepInEx loader. Awake binds every setting, applies this
 * assembly's Harmony patches, creates the DamageTextManager and then sets Ready. Each frame Update
 * drives HealthBarCoordinator.Tick while it has targets. A scene change removes every view, damage
 * number and name report, and a changed setting rebuilds the views.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HealthbarPlugin;

[BepInPlugin("HealthbarPlugin", "HealthbarPlugin", "1.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Null until Awake runs, which is why other code reaches it with ?. as in
    /// `Plugin.logger?.LogWarning`. Once set, it is the loader's log source for this plug-in.
    /// </summary>
    internal static ManualLogSource logger;
    /// <summary>
    /// False until the very end of Awake. When it is true, every setting below is bound, the
    /// patches are applied and the scene and setting handlers are attached.
    /// </summary>
    internal static bool Ready;

    /// <summary>
    /// Every entry is null until Awake binds it, so no code may read .Value earlier. Each read of
    /// .Value gives the current setting, so code that reads it again picks up a change.
    /// </summary>
    public static ConfigEntry<bool> ShowEnemyHealthBar, ShowBossHealthBar, ShowHealthBarNumbers, ShowBossHealthBarNumbers,
        HealthBarNumbersInsideBar, HealthBarNumbersAutoWhiteOnLowHealth, BossHealthBarBottomPosition, ShowDamageText, DamageTextUseSign;
    /// <summary>
    /// CustomTextureScaleMode is an int, not a bool: only the value 2 keeps a texture's aspect
    /// ratio, and 0, 1 or any other value stretches it.
    /// </summary>
    public static ConfigEntry<int> HealthBarNumbersFontSize, BossHealthThreshold, BossMaxHealth, DamageTextFontSize, CustomTextureScaleMode;
    public static ConfigEntry<float> HealthBarWidth, HealthBarHeight, HealthBarFillMarginTop, HealthBarFillMarginBottom,
        HealthBarNumbersVerticalOffset, HealthBarHideDelay, BossHealthBarWidth, BossHealthBarHeight, BossHealthBarFillMarginTop,
        BossHealthBarFillMarginBottom, BossHealthBarFillMarginLeft, BossHealthBarFillMarginRight, DamageTextDuration;
    /// <summary>
    /// Colours are kept as text in HTML notation. For example, the default "#00000080" for both
    /// backgrounds is black with alpha 0x80, that is 128/255, about half opaque.
    /// </summary>
    public static ConfigEntry<string> HealthBarBackgroundColor, HealthBarFillColor, HealthBarNumbersColor, BossHealthBarBackgroundColor,
        BossHealthBarFillColor, BossHealthBarNumbersColor, BossHealthBarNameColor, DamageTextColor;

    /// <summary>
    /// The order matters here. The logger comes first so that later steps can log, and the settings
    /// are bound before PatchAll so that no patched method can meet a null entry. Ready is set
    /// last.
    /// </summary>
    private void Awake()
    {
        logger = Logger;
        ShowEnemyHealthBar = Config.Bind("Enemy", "ShowEnemyHealthBar", true, "Show a bar over enemies the player hits.");
        ShowHealthBarNumbers = Config.Bind("Enemy", "ShowHealthBarNumbers", true, "Show current/maximum health on enemy bars.");
        HealthBarNumbersInsideBar = Config.Bind("Enemy", "HealthBarNumbersInsideBar", false, "Draw the numbers on the bar instead of above it.");
        HealthBarNumbersAutoWhiteOnLowHealth = Config.Bind("Enemy", "HealthBarNumbersAutoWhiteOnLowHealth", true, "Turn the numbers white below half health.");
        HealthBarNumbersFontSize = Config.Bind("Enemy", "HealthBarNumbersFontSize", 20, "Font size of the enemy numbers.");
        HealthBarNumbersVerticalOffset = Config.Bind("Enemy", "HealthBarNumbersVerticalOffset", .2f, "Height of the numbers above the bar, in world units.");
        HealthBarNumbersColor = Config.Bind("Enemy", "HealthBarNumbersColor", "#FFFFFF", "Colour of the enemy numbers.");
        HealthBarWidth = Config.Bind("Enemy", "HealthBarWidth", 100f, "Width of the enemy bar (100 = one world unit).");
        HealthBarHeight = Config.Bind("Enemy", "HealthBarHeight", 10f, "Height of the enemy bar.");
        HealthBarFillMarginTop = Config.Bind("Enemy", "HealthBarFillMarginTop", 1f, "Gap above the fill.");
        HealthBarFillMarginBottom = Config.Bind("Enemy", "HealthBarFillMarginBottom", 1f, "Gap below the fill.");
        HealthBarBackgroundColor = Config.Bind("Enemy", "HealthBarBackgroundColor", "#00000080", "Colour of the enemy bar background.");
        HealthBarFillColor = Config.Bind("Enemy", "HealthBarFillColor", "#E02020", "Colour of the enemy bar fill.");
        HealthBarHideDelay = Config.Bind("Enemy", "HealthBarHideDelay", 3f, "Seconds after the last hit before a bar hides.");
        ShowBossHealthBar = Config.Bind("Boss", "ShowBossHealthBar", true, "Show a screen bar with a name for bosses.");
        ShowBossHealthBarNumbers = Config.Bind("Boss", "ShowBossHealthBarNumbers", true, "Show current/maximum health on boss bars.");
        // Together with BossMaxHealth, this sorts enemies by maximum health, as the descriptions
        // state. With the defaults, a 900-health enemy is a boss (900 > 250), an 80-health one
        // gets an enemy bar, and one above 10000 gets no bar.
        BossHealthThreshold = Config.Bind("Boss", "BossHealthThreshold", 250, "An enemy whose maximum health is above this is a boss.");
        BossMaxHealth = Config.Bind("Boss", "BossMaxHealth", 10000, "Enemies with more health than this get no bar.");
        BossHealthBarBottomPosition = Config.Bind("Boss", "BossHealthBarBottomPosition", false, "Stack boss bars at the bottom of the screen.");
        BossHealthBarWidth = Config.Bind("Boss", "BossHealthBarWidth", 900f, "Width of the boss bar.");
        BossHealthBarHeight = Config.Bind("Boss", "BossHealthBarHeight", 20f, "Height of the boss bar.");
        BossHealthBarFillMarginTop = Config.Bind("Boss", "BossHealthBarFillMarginTop", 3f, "Gap above the fill.");
        BossHealthBarFillMarginBottom = Config.Bind("Boss", "BossHealthBarFillMarginBottom", 3f, "Gap below the fill.");
        BossHealthBarFillMarginLeft = Config.Bind("Boss", "BossHealthBarFillMarginLeft", 3f, "Gap left of the fill.");
        BossHealthBarFillMarginRight = Config.Bind("Boss", "BossHealthBarFillMarginRight", 3f, "Gap right of the fill.");
        BossHealthBarBackgroundColor = Config.Bind("Boss", "BossHealthBarBackgroundColor", "#00000080", "Colour of the boss bar background.");
        BossHealthBarFillColor = Config.Bind("Boss", "BossHealthBarFillColor", "#C01010", "Colour of the boss bar fill.");
        BossHealthBarNumbersColor = Config.Bind("Boss", "BossHealthBarNumbersColor", "#FFFFFF", "Colour of the boss numbers.");
        BossHealthBarNameColor = Config.Bind("Boss", "BossHealthBarNameColor", "#FFFFFF", "Colour of the boss name.");
        ShowDamageText = Config.Bind("DamageText", "ShowDamageText", true, "Show a number for each hit.");
        DamageTextUseSign = Config.Bind("DamageText", "DamageTextUseSign", true, "Put a minus sign before the number.");
        DamageTextFontSize = Config.Bind("DamageText", "DamageTextFontSize", 55, "Font size of the numbers.");
        DamageTextDuration = Config.Bind("DamageText", "DamageTextDuration", 1f, "Seconds a number rises and fades.");
        DamageTextColor = Config.Bind("DamageText", "DamageTextColor", "#DC143C", "Colour of the numbers.");
        CustomTextureScaleMode = Config.Bind("Textures", "CustomTextureScaleMode", 0, "Custom PNG textures: 2 keeps their aspect ratio, any other value stretches them.");

        // Patches every Harmony-annotated class in this assembly. The Harmony id is the same
        // string as the plug-in GUID.
        new Harmony("HealthbarPlugin").PatchAll(typeof(Plugin).Assembly);
        // The damage-number manager lives on the plug-in's own game object and shares its
        // lifetime. The scene handler below still checks Instance for null before using it.
        gameObject.AddComponent<DamageTextManager>();
        // On each scene change, all bars, damage numbers and boss name reports are dropped so that
        // none is left over from the previous scene. The handler is attached once and never
        // removed.
        SceneManager.activeSceneChanged += (_, _) =>
        {
            HealthBarCoordinator.RemoveAllViews();
            if (DamageTextManager.Instance != null) DamageTextManager.Instance.ClearAllDamageTexts();
            BossNames.ClearReports();
        };
        // Any setting change rebuilds every view, even a change to a damage-text setting. That way
        // a new colour or size shows at once on bars already on screen.
        Config.SettingChanged += (_, _) => HealthBarCoordinator.RefreshAllViews();
        Ready = true;
        logger.LogInfo("HealthbarPlugin is loaded.");
    }

    private void Update()
    {
        // With no tracked target there is nothing to update, and the hero lookup is skipped for
        // that frame.
        if (!HealthBarCoordinator.HasWork) return;
        // This is null when no hero exists, such as before one is created. Tick then gets null in
        // place of a position.
        HeroController hero = HeroController.UnsafeInstance;
        // Unscaled time keeps timers such as the hide delay running at real speed, even when the
        // time scale is slowed or set to zero.
        HealthBarCoordinator.Tick(hero == null ? (Vector3?)null : hero.transform.position, Time.unscaledTime);
    }
}
