// Starts both plug-ins once, as the loader does, and plays the game's part for the tests.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HealthbarPlugin;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// All tests share its static state and the game objects it creates, which is why the assembly
/// turns off parallel test runs.
/// </summary>
static class Host
{
    /// <summary>
    /// A static initializer runs only once, so the plug-ins start a single time for the whole run.
    /// </summary>
    static readonly GameObject Loader = Start();

    static GameObject Start()
    {
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<ClawlineNoCostSilk>();
        loader.AddComponent<Plugin>();
        return loader;
    }

    /// <summary>Starts the plug-ins once; then removes the enemies that earlier tests left and changes scene.</summary>
    internal static HeroController Reset()
    {
        // Reading Loader forces the static initializer to run before the first test uses the game.
        _ = Loader;
        // FindObjectsOfTypeAll also finds inactive objects, so hidden enemies from earlier tests
        // are removed as well.
        foreach (HealthManager enemy in Resources.FindObjectsOfTypeAll<HealthManager>()) UnityEngine.Object.Destroy(enemy.gameObject);
        Language.SwitchLanguage(LanguageCode.EN);
        SceneManager.LoadScene("Test");
        // The hero is kept between tests and is only created when none exists.
        HeroController hero = HeroController.UnsafeInstance ?? new GameObject("Hero").AddComponent<HeroController>();
        hero.transform.position = Vector3.zero;
        return hero;
    }

    internal static HealthManager Enemy(string name, int health, float x = 2f, float y = 0f)
    {
        var enemy = new GameObject(name).AddComponent<HealthManager>();
        // Setting hp and initHp to the same value starts the enemy at full health.
        enemy.hp = enemy.initHp = health;
        enemy.transform.position = new Vector3(x, y, 0f);
        return enemy;
    }

    internal static void Hit(HealthManager enemy, int damage, bool hero = true) =>
        enemy.TakeDamage(new HitInstance { DamageDealt = damage, IsHeroDamage = hero });

    internal static void Frames(float seconds)
    {
        // Frames run in steps of .05 s, and the .001 margin stops float error from adding a frame:
        // .1 gives 2 frames and 3 gives 60.
        for (float t = 0f; t < seconds - .001f; t += .05f) Engine.Frame(.05f);
    }

    internal static GameObject Ui(HealthBarView view) =>
        (GameObject)typeof(HealthBarView).GetField("uiRoot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);

    /// <summary>
    /// Inactive children are searched too; First throws if no part has this name.
    /// </summary>
    internal static T Part<T>(HealthBarView view, string name) where T : Component =>
        Ui(view).transform.GetComponentsInChildren<T>(true).First(part => part.name == name);

    /// <summary>
    /// A label counts only while its parent object is active.
    /// </summary>
    internal static string[] DamageTexts() => Resources.FindObjectsOfTypeAll<Text>()
        .Where(text => text.name == "Label" && text.transform.parent.gameObject.activeSelf).Select(text => text.text).ToArray();

    /// <summary>Sets a setting until the result is disposed.</summary>
    internal static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        // Changing Value here can set off the plug-in's own reaction to the change, such as
        // rebuilding views.
        return new Undo(() => entry.Value = old);
    }

    sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
