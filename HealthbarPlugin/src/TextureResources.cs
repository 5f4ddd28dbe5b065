/*
 * The sprites that the bars are drawn with when no custom texture is given: a white sprite with
 * rounded ends, built at the configured size of the enemy or the boss bar so that it stretches
 * without distortion, and a plain white sprite as the fallback. Both are tinted by the views.
 */
using UnityEngine;

namespace HealthbarPlugin;

internal static class TextureResources
{
    static Sprite solid;

    internal static Sprite SolidSprite => solid != null ? solid : solid = Build(1, 1, false);

    /// <summary>
    /// Null when the configured size is below 2 pixels or above 4096, and the views then fall back
    /// to SolidSprite.
    /// </summary>
    internal static Sprite GetRoundedSprite(bool boss)
    {
        int index = boss ? 1 : 0;
        if (RoundedSpriteCache.Sprites[index] != null) return RoundedSpriteCache.Sprites[index];
        int width = Mathf.RoundToInt(boss ? Plugin.BossHealthBarWidth.Value : Plugin.HealthBarWidth.Value);
        int height = Mathf.RoundToInt(boss ? Plugin.BossHealthBarHeight.Value : Plugin.HealthBarHeight.Value);
        if (width < 2 || height < 2 || width > 4096 || height > 4096) return null;
        return RoundedSpriteCache.Sprites[index] = Build(width, height, true);
    }

    static Sprite Build(int width, int height, bool rounded)
    {
        var texture = new Texture2D(width, height);
        // Each end is a half circle of radius height/2. A pixel's alpha falls from 1 to 0 across
        // the circle's edge, which smooths the curve.
        float radius = Mathf.Min(width, height) * .5f;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float px = x + .5f, py = y + .5f;
                float cx = Mathf.Clamp(px, radius, width - radius);
                float dx = px - cx, dy = py - height * .5f;
                float alpha = rounded ? Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + .5f) : 1f;
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(.5f, .5f));
    }
}

/// <summary>
/// The rounded sprites, one for enemy bars and one for boss bars. Dispose destroys them so that
/// the next bar builds them again from the current settings.
/// </summary>
internal static class RoundedSpriteCache
{
    internal static readonly Sprite[] Sprites = new Sprite[2];

    internal static void Dispose()
    {
        for (int i = 0; i < Sprites.Length; i++)
        {
            if (Sprites[i] != null)
            {
                Object.Destroy(Sprites[i].texture);
                Object.Destroy(Sprites[i]);
            }
            Sprites[i] = null;
        }
    }
}
