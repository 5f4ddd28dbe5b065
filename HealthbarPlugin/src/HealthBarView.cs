/*
 * Builds and updates a Unity UI health bar for one HealthManager. The enemy style is a small
 * world-space canvas above the enemy, and the boss style is a screen-space overlay panel with a
 * name. Initialize stores the manager and the largest maximum seen, then builds the UI hidden.
 * Damage calls refresh the fill and numbers and show the bar, and RefreshValues hides it once
 * health reaches zero. Boss bars register with BossHealthBarManager when shown and unregister when
 * hidden or destroyed, and ApplyManagedPosition stacks them by index. Retire destroys the UI and
 * then the component itself.
 */
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HealthbarPlugin;

public abstract class HealthBarView : MonoBehaviour
{
    HealthManager healthManager;
    GameObject uiRoot;
    RectTransform panelRect;
    Image backgroundImage,fillImage;
    Text healthText,nameText;
    bool retired;
    float worldOffsetY=1.5f;
    /// <summary>
    /// maximumHealth only grows: Initialize and RecordMaxHealth take the larger value, and
    /// RefreshValues raises it to the current hp. formattedMax caches which maximum maxSuffix was
    /// built for.
    /// </summary>
    int maximumHealth,formattedMax,nameRetries;
    /// <summary>
    /// nextNameCheck and nameRetries schedule the follow-up boss name resolves that Show triggers.
    /// </summary>
    float nextNameCheck;
    Color numberColor;
    LanguageCode displayedLanguage;
    string maxSuffix;

    protected abstract bool IsBossStyle { get; }
    /// <summary>
    /// True only while the bar is not retired and both the root object and the fill image exist.
    /// </summary>
    internal bool HasUi => !retired && uiRoot!=null && fillImage!=null;
    public HealthManager Manager => healthManager;
    public int MaxHealth => maximumHealth;
    public bool BossStyle => IsBossStyle;
    public bool IsDisplayed => uiRoot!=null && uiRoot.activeSelf;

    /// <summary>
    /// A null manager leaves the bar untouched. Repeated calls never lower the stored maximum, and
    /// EnsureUi returns early if the UI already exists.
    /// </summary>
    public void Initialize(HealthManager manager,int observedMaximum)
    {
        if(manager==null) return;
        healthManager=manager;
        maximumHealth=Mathf.Max(maximumHealth,observedMaximum);
        if(!IsBossStyle) CacheWorldOffset();
        EnsureUi();
        RefreshValues();
    }
    public void RecordMaxHealth(int health) { maximumHealth=Mathf.Max(maximumHealth,health); RefreshValues(); }
    public void OnDamageTaken()
    {
        // A dead, zero-hp or retired bar is hidden instead of shown, so late damage events cannot
        // bring it back.
        if(healthManager==null || healthManager.hp<=0 || healthManager.isDead || retired) { HideImmediately(); return; }
        EnsureUi(); RefreshValues(); Show(healthManager.transform.position);
    }
    /// <summary>
    /// Rebuilds the UI from the current settings. It stays visible only if it was visible before
    /// and its style is still enabled.
    /// </summary>
    public void RecreateHealthBar()
    {
        bool wasDisplayed=IsDisplayed;
        DestroyUi(); EnsureUi(); RefreshValues(); SetVisible(wasDisplayed && IsStyleEnabled());
    }
    public void RefreshValues()
    {
        if(healthManager==null || fillImage==null) return;
        int current=healthManager.hp;
        // Example: max 100 and hp 150 raise the max to 150 if BossMaxHealth is at least 150,
        // giving a full bar. Above that limit the max stays at 100.
        if(current>maximumHealth && current<=Plugin.BossMaxHealth.Value) maximumHealth=current;
        // Example: 30 hp of 120 gives 0.25. A zero maximum gives an empty bar instead of a
        // division by zero.
        float fill=maximumHealth>0 ? Mathf.Clamp01(current/(float)maximumHealth) : 0f;
        fillImage.fillAmount=fill;
        if(healthText!=null)
        {
            // The "/max" suffix is rebuilt only when the maximum changes, so each refresh
            // concatenates one string.
            if(formattedMax!=maximumHealth || maxSuffix==null) { formattedMax=maximumHealth; maxSuffix="/"+maximumHealth; }
            // Negative hp is shown as 0, for example "0/120".
            healthText.text=Mathf.Max(0,current)+maxSuffix;
            // When the option is on, the numbers turn white once the fill drops below 0.49.
            healthText.color=Plugin.HealthBarNumbersAutoWhiteOnLowHealth.Value && fill<.49f ? Color.white : numberColor;
        }
        if(current<=0) HideImmediately();
    }
    public void HideImmediately() => SetVisible(false);

    /// <summary>
    /// Only boss bars are stacked. Example: bar height 20 gives spacing 74, and index 2 at the top
    /// sits at y = -(42 + 148) = -190 from the top edge.
    /// </summary>
    public void ApplyManagedPosition(int visibleIndex)
    {
        if(!IsBossStyle || panelRect==null) return;
        bool bottom=Plugin.BossHealthBarBottomPosition.Value;
        panelRect.anchorMin=bottom ? new Vector2(.5f,0f) : new Vector2(.5f,1f);
        panelRect.anchorMax=panelRect.anchorMin;
        panelRect.pivot=bottom ? new Vector2(.5f,0f) : new Vector2(.5f,1f);
        float direction=bottom ? 1f : -1f;
        float spacing=Plugin.BossHealthBarHeight.Value+54f;
        panelRect.anchoredPosition=new Vector2(0f,direction*(42f+visibleIndex*spacing));
    }

    internal void Show(Vector3 position)
    {
        if(retired || uiRoot==null) return;
        // Enemy bars follow the given world position, raised by worldOffsetY.
        if(!IsBossStyle) uiRoot.transform.position=position+Vector3.up*worldOffsetY;
        else if(nameText!=null)
        {
            // A language change re-resolves the boss name from scratch. Otherwise a pending retry
            // runs once its time has passed.
            if(displayedLanguage!=Language.CurrentLanguage()) RefreshName(true);
            else if(nameRetries>0 && Time.unscaledTime>=nextNameCheck) RefreshName(false);
        }
        SetVisible(true);
    }
    internal void Retire()
    {
        // retired is set first, so the OnDisable raised by enabled=false skips a second DestroyUi.
        if(retired) return;
        retired=true;
        DestroyUi();
        enabled=false;
        Destroy(this);
    }
    /// <summary>
    /// Disabling without retiring drops the UI. EnsureUi rebuilds it on the next damage.
    /// </summary>
    void OnDisable() { if(!retired) DestroyUi(); }
    void OnDestroy() => DestroyUi();

    void EnsureUi()
    {
        if(retired || uiRoot!=null || healthManager==null) return;
        if(IsBossStyle) CreateBossUi(); else CreateEnemyUi();
        // The new UI starts inactive, so the first SetVisible(true) is a real change and registers
        // a boss bar.
        uiRoot.SetActive(false);
    }

    void CreateEnemyUi()
    {
        uiRoot=new GameObject("EnemyHealthBar.Canvas",typeof(RectTransform),typeof(Canvas));
        var canvas=uiRoot.GetComponent<Canvas>(); canvas.renderMode=RenderMode.WorldSpace; canvas.sortingOrder=100;
        // A scale of 0.01 makes 100 UI units equal one world unit.
        uiRoot.transform.localScale=Vector3.one*.01f; uiRoot.transform.position=healthManager.transform.position+Vector3.up*worldOffsetY;
        panelRect=CreatePanel(uiRoot.transform,Plugin.HealthBarWidth.Value,Plugin.HealthBarHeight.Value);
        ConfigureImages(false); CreateHealthText(false);
    }

    void CreateBossUi()
    {
        uiRoot=new GameObject("BossHealthBar.Canvas",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));
        var canvas=uiRoot.GetComponent<Canvas>();
        canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=100;
        var scaler=uiRoot.GetComponent<CanvasScaler>();
        scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution=new Vector2(1920f,1080f);
        // At 0.5 the scaler blends width-based and height-based scaling against 1920x1080.
        scaler.matchWidthOrHeight=.5f;
        panelRect=CreatePanel(uiRoot.transform,Plugin.BossHealthBarWidth.Value,Plugin.BossHealthBarHeight.Value);
        ConfigureImages(true); CreateBossName(); CreateHealthText(true);
    }

    RectTransform CreatePanel(Transform parent,float width,float height)
    {
        var obj=new GameObject("Panel",typeof(RectTransform));
        var rect=obj.GetComponent<RectTransform>();
        rect.SetParent(parent,false);
        rect.sizeDelta=new Vector2(width,height);
        rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f);
        return rect;
    }

    void ConfigureImages(bool boss)
    {
        var roundedSprite = TextureResources.GetRoundedSprite(boss);
        var bg=boss ? CustomTextureManager.GetBossBackgroundTexture() : CustomTextureManager.GetEnemyBackgroundTexture();
        var back=new GameObject("Background",typeof(RectTransform),typeof(Image));
        var backRect=back.GetComponent<RectTransform>();
        backRect.SetParent(panelRect,false); Stretch(backRect,0,0,0,0);
        backgroundImage=back.GetComponent<Image>();
        // A custom texture wins and is drawn untinted. Otherwise the rounded or solid sprite is
        // tinted with the configured colour, which falls back to half-transparent black.
        backgroundImage.sprite=bg!=null ? bg : roundedSprite ?? TextureResources.SolidSprite;
        backgroundImage.color=bg!=null ? Color.white : ParseColor(boss ? Plugin.BossHealthBarBackgroundColor.Value : Plugin.HealthBarBackgroundColor.Value,new Color(0,0,0,.5f));
        backgroundImage.raycastTarget=false;
        // Aspect ratio is preserved only for custom textures with scale mode 2.
        backgroundImage.preserveAspect=bg!=null && Plugin.CustomTextureScaleMode.Value==2;
        var fill=new GameObject("Fill",typeof(RectTransform),typeof(Image));
        var fillRect=fill.GetComponent<RectTransform>(); fillRect.SetParent(backRect,false);
        float top=boss ? Plugin.BossHealthBarFillMarginTop.Value : Plugin.HealthBarFillMarginTop.Value;
        float bottom=boss ? Plugin.BossHealthBarFillMarginBottom.Value : Plugin.HealthBarFillMarginBottom.Value;
        // Enemy bars have no horizontal fill margins.
        float left=boss ? Plugin.BossHealthBarFillMarginLeft.Value : 0f;
        float right=boss ? Plugin.BossHealthBarFillMarginRight.Value : 0f;
        // Margins are shrunk to fit the panel before the fill is stretched.
        FitMargins(ref left,ref right,panelRect.sizeDelta.x); FitMargins(ref top,ref bottom,panelRect.sizeDelta.y);
        Stretch(fillRect,left,right,top,bottom);
        fillImage=fill.GetComponent<Image>();
        var fg=boss ? CustomTextureManager.GetBossHealthBarTexture() : CustomTextureManager.GetEnemyHealthBarTexture();
        fillImage.sprite=fg!=null ? fg : roundedSprite ?? TextureResources.SolidSprite;
        // With a horizontal fill from the left, a lower fillAmount cuts the bar from its right
        // end.
        fillImage.type=Image.Type.Filled; fillImage.fillMethod=Image.FillMethod.Horizontal; fillImage.fillOrigin=(int)Image.OriginHorizontal.Left; fillImage.fillAmount=1f;
        fillImage.color=fg!=null ? Color.white : ParseColor(boss ? Plugin.BossHealthBarFillColor.Value : Plugin.HealthBarFillColor.Value,Color.white);
        fillImage.raycastTarget=false;
        fillImage.preserveAspect=fg!=null && Plugin.CustomTextureScaleMode.Value==2;
    }

    void CreateHealthText(bool boss)
    {
        // With numbers disabled, healthText stays null, and RefreshValues skips the text.
        if(!(boss ? Plugin.ShowBossHealthBarNumbers.Value : Plugin.ShowHealthBarNumbers.Value)) return;
        var obj=new GameObject("Health",typeof(RectTransform),typeof(Text));
        var rect=obj.GetComponent<RectTransform>();
        rect.SetParent(panelRect,false);
        rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f);
        rect.sizeDelta=new Vector2(panelRect.sizeDelta.x,60);
        float offset=0f;
        // Outside the bar, the numbers sit half the bar height above its centre, plus the offset
        // times 100 (world units at the 0.01 scale). Example: height 10 and offset 0.2 give 5 + 20
        // = 25.
        if(!boss && !Plugin.HealthBarNumbersInsideBar.Value) offset=panelRect.sizeDelta.y*.5f+Plugin.HealthBarNumbersVerticalOffset.Value*100f;
        rect.anchoredPosition=new Vector2(0f,offset);
        numberColor=ParseColor(boss ? Plugin.BossHealthBarNumbersColor.Value : Plugin.HealthBarNumbersColor.Value,Color.white);
        healthText=obj.GetComponent<Text>(); healthText.font=DamageTextManager.SharedFont;
        healthText.fontSize=boss ? 24 : Plugin.HealthBarNumbersFontSize.Value;
        healthText.alignment=TextAnchor.MiddleCenter;
        healthText.raycastTarget=false; healthText.horizontalOverflow=HorizontalWrapMode.Overflow; healthText.verticalOverflow=VerticalWrapMode.Overflow;
    }

    void CreateBossName()
    {
        var obj=new GameObject("Name",typeof(RectTransform),typeof(Text));
        var rect=obj.GetComponent<RectTransform>();
        rect.SetParent(panelRect,false);
        rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f); rect.sizeDelta=new Vector2(panelRect.sizeDelta.x,50);
        float direction=Plugin.BossHealthBarBottomPosition.Value ? 1f : -1f;
        // The name goes below a top-anchored bar and above a bottom-anchored one, at half the bar
        // height plus 28.
        rect.anchoredPosition=new Vector2(0f,direction*(panelRect.sizeDelta.y*.5f+28f));
        nameText=obj.GetComponent<Text>(); nameText.font=DamageTextManager.SharedFont; nameText.fontSize=28; nameText.alignment=TextAnchor.MiddleCenter;
        nameText.color=ParseColor(Plugin.BossHealthBarNameColor.Value,Color.white);
        // Rich text is off, so markup characters in a name are shown literally.
        nameText.raycastTarget=false; nameText.supportRichText=false; nameText.horizontalOverflow=HorizontalWrapMode.Overflow; nameText.verticalOverflow=VerticalWrapMode.Overflow;
        RefreshName(true);
    }

    /// <summary>
    /// A reset allows two follow-up resolves, at least 0.15 s and then 0.45 s later. Each runs only
    /// if the previous resolve reported success. A failed resolve ends the follow-ups, and the last
    /// successful one calls BossNames.ReportMissing.
    /// </summary>
    void RefreshName(bool reset)
    {
        displayedLanguage=Language.CurrentLanguage();
        if(reset) nameRetries=2; else nameRetries--;
        nameText.text=BossNames.Resolve(healthManager,out bool resolved);
        if(!resolved) { nameRetries=0; return; }
        if(nameRetries>0) nextNameCheck=Time.unscaledTime+(nameRetries==2 ? .15f : .45f);
        else BossNames.ReportMissing(healthManager);
    }

    void CacheWorldOffset()
    {
        var renderer=GetComponentInChildren<Renderer>();
        // Uses the first renderer on this object or its children. Example: half-height 3 gives
        // 3.5, and results are clamped to 1–6.
        if(renderer!=null) worldOffsetY=Mathf.Clamp(renderer.bounds.extents.y+.5f,1f,6f);
    }

    bool IsStyleEnabled() => IsBossStyle ? Plugin.ShowBossHealthBar.Value : Plugin.ShowEnemyHealthBar.Value;
    void SetVisible(bool visible)
    {
        // Returns early when nothing changes, so boss register and unregister calls happen only on
        // real visibility changes.
        if(uiRoot==null || uiRoot.activeSelf==visible) return;
        uiRoot.SetActive(visible);
        if(this is BossHealthBar boss)
        {
            if(visible) BossHealthBarManager.Register(boss); else BossHealthBarManager.Unregister(boss);
        }
    }

    void DestroyUi()
    {
        if(uiRoot!=null && uiRoot.activeSelf) uiRoot.SetActive(false);
        // Boss bars are unregistered even if they are already hidden.
        if(this is BossHealthBar boss) BossHealthBarManager.Unregister(boss);
        if(uiRoot!=null) Destroy(uiRoot);
        uiRoot=null; panelRect=null; backgroundImage=null; fillImage=null; healthText=null; nameText=null;
    }

    /// <summary>
    /// Scales both margins down proportionally so at least one unit stays for the fill. Example:
    /// extent 10 with margins 6 and 6 gives a total of 12, scale 9/12, and 4.5 each.
    /// </summary>
    static void FitMargins(ref float first,ref float second,float extent)
    {
        float total=first+second;
        if(total<=extent-1f) return;
        float scale=(extent-1f)/total;
        first*=scale;
        second*=scale;
    }
    static void Stretch(RectTransform rect,float left,float right,float top,float bottom)
    {
        rect.anchorMin=Vector2.zero; rect.anchorMax=Vector2.one;
        rect.offsetMin=new Vector2(left,bottom); rect.offsetMax=new Vector2(-right,-top);
    }
    /// <summary>
    /// Accepts HTML colour strings such as "#FF000080" or colour names. Empty or unparsable values
    /// give the fallback.
    /// </summary>
    internal static Color ParseColor(string value,Color fallback)
    {
        return !string.IsNullOrEmpty(value) && ColorUtility.TryParseHtmlString(value,out var color) ? color : fallback;
    }
}
