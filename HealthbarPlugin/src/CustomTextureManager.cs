/*
 * The user's own bar textures: PNG files in the CustomTextures folder beside the plug-in, named
 * EnemyBackground.png, EnemyHealthBar.png, BossBackground.png and BossHealthBar.png. Each file is
 * loaded into a sprite once and kept. A missing or unreadable file gives null, and the view then
 * draws its built-in sprite.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HealthbarPlugin;

internal static class CustomTextureManager
{
    static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(CustomTextureManager).Assembly.Location) ?? "", "CustomTextures");
    static readonly Dictionary<string, Sprite> Loaded = new();

    internal static Sprite GetBossBackgroundTexture() => Get("BossBackground.png");
    internal static Sprite GetBossHealthBarTexture() => Get("BossHealthBar.png");
    internal static Sprite GetEnemyBackgroundTexture() => Get("EnemyBackground.png");
    internal static Sprite GetEnemyHealthBarTexture() => Get("EnemyHealthBar.png");

    /// <summary>
    /// Only loaded sprites are kept, so a file that is added later is still picked up by the next
    /// bar.
    /// </summary>
    static Sprite Get(string file)
    {
        if (Loaded.TryGetValue(file, out Sprite sprite) && sprite != null) return sprite;
        string path = Path.Combine(Folder, file);
        if (!File.Exists(path)) return null;
        var texture = new Texture2D(2, 2);
        if (!texture.LoadImage(File.ReadAllBytes(path)))
        {
            Object.Destroy(texture);
            Plugin.logger?.LogWarning("Custom texture is not a readable image: " + path);
            return null;
        }
        return Loaded[file] = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
    }
}
