/*
 * Example host: does the loader's and the game's part and no more. It starts both plug-ins on one
 * game object, as BepInEx does, then plays a few frames through the game's stand-ins: a harpoon
 * dash check and two silk costs, player hits on an enemy and on a boss, a setting change, a scene
 * change and an enemy's death, printing what the plug-ins did after each.
 * Usage: dotnet run --project example [folder with custom PNG textures]
 */
using System;
using System.IO;
using System.Linq;
using HealthbarPlugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The custom textures go where a user puts them: a folder beside the plug-in.
string textures = Path.Combine(AppContext.BaseDirectory, "CustomTextures");
if (Directory.Exists(textures)) Directory.Delete(textures, true);
if (args.Length > 0)
{
    Directory.CreateDirectory(textures);
    foreach (string file in Directory.GetFiles(args[0], "*.png")) File.Copy(file, Path.Combine(textures, Path.GetFileName(file)));
}

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<ClawlineNoCostSilk>();
loader.AddComponent<Plugin>();
new GameObject("Hero").AddComponent<HeroController>();

var heroConfig = new HeroControllerConfig { CanHarpoonDash = true };
var playerData = new PlayerData { silk = 9 };
Console.WriteLine($"Harpoon dash available: {heroConfig.CanHarpoonDash}, silk {playerData.silk}");
playerData.TakeSilk(3);
Console.WriteLine($"Silk after the dash's cost of 3: {playerData.silk}");
playerData.TakeSilk(3);
Console.WriteLine($"Silk after the next cost of 3: {playerData.silk}");

HealthManager crawler = Enemy("Crawler(Clone)", 80, new Vector3(4f, 0f, 0f));
Hit(crawler, 25);
Report("Player hit the crawler for 25");
HealthManager boss = Enemy("Moss_Titan(Clone)", 900, new Vector3(8f, 2f, 0f));
boss.gameObject.AddComponent<EnemyDeathEffects>().journalRecord = new EnemyJournalRecord { DisplayName = "Moss Titan" };
Hit(boss, 120);
Report("Player hit the boss for 120");
Plugin.HealthBarFillColor.Value = "#20C020";
Report("Setting changed: enemy fill colour #20C020");
for (int i = 0; i < 30; i++) Engine.Frame(.1f);
Report("Three seconds without a hit");
SceneManager.LoadScene("Next");
Report("Scene changed");
HealthManager beetle = Enemy("Beetle", 40, new Vector3(-3f, 0f, 0f));
Hit(beetle, 15);
Report("Player hit the beetle for 15");
Hit(beetle, 30);
Report("Player killed the beetle");

static HealthManager Enemy(string name, int health, Vector3 position)
{
    var enemy = new GameObject(name).AddComponent<HealthManager>();
    enemy.hp = enemy.initHp = health;
    enemy.transform.position = position;
    return enemy;
}

static void Hit(HealthManager enemy, int damage) => enemy.TakeDamage(new HitInstance { DamageDealt = damage, IsHeroDamage = true });

// Runs a frame, then prints every bar and damage number that is shown.
static void Report(string step)
{
    Engine.Frame(.1f);
    Console.WriteLine(step + ":");
    Canvas[] shown = Resources.FindObjectsOfTypeAll<Canvas>().Where(canvas => canvas.gameObject.activeSelf).ToArray();
    if (shown.Length == 0) Console.WriteLine("  nothing shown");
    foreach (Canvas canvas in shown)
    {
        string texts = string.Join(", ", canvas.GetComponentsInChildren<Text>(true).Select(text => $"{text.name} \"{text.text}\""));
        Image[] images = canvas.GetComponentsInChildren<Image>(true);
        if (images.Length == 0) { Console.WriteLine($"  damage text: {texts}"); continue; }
        Image background = images.First(image => image.name == "Background"), fill = images.First(image => image.name == "Fill");
        Console.WriteLine($"  {canvas.name} shown: fill {fill.fillAmount:0.00} in {fill.color}, background {background.sprite.texture.width}x{background.sprite.texture.height}, {texts}");
    }
}
