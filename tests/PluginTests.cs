using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace StilettoMelonMod.Tests;

// The tests share the stand-in's static scene, Time and console, so one class runs them one at a time.
public class PluginTests : IDisposable
{
    /// <summary>
    /// Every object the test creates at the top level, so Dispose can destroy all of them.
    /// </summary>
    private readonly List<GameObject> roots = new List<GameObject>();
    private readonly StringWriter log = new StringWriter();
    private readonly HVRGlobalInputs inputs;
    private readonly MelonMod mod;

    public PluginTests()
    {
        // MelonLogger writes to Console, so its messages land in log.
        Console.SetOut(log);
        // Time is static and keeps its values across tests, so each constructor resets both
        // fields.
        Time.unscaledTime = 0f;
        Time.deltaTime = 1f / 60f;
        inputs = Root("Inputs").AddComponent<HVRGlobalInputs>();
        HVRGlobalInputs.Instance = inputs;

        // Created as MelonLoader does, from the assembly's MelonInfo attribute.
        MelonInfoAttribute info = Assembly.Load("StilettoMelonMod").GetCustomAttribute<MelonInfoAttribute>();
        mod = (MelonMod)Activator.CreateInstance(info.SystemType);
    }

    public void Dispose()
    {
        // Destroying a root removes it and its children from GameObject.all, so FindObjectsOfType
        // in a later test cannot see them.
        roots.ForEach(GameObject.Destroy);
    }

    private GameObject Root(string name)
    {
        GameObject root = new GameObject(name);
        roots.Add(root);
        return root;
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    // BladeDeployed holds a mesh and the named colliders; BladeFolded has a renderer.
    private MeleeWeaponWrapper Knife(string weaponName, bool withFolded, params string[] colliders)
    {
        MeleeWeaponWrapper knife = Root(weaponName).AddComponent<MeleeWeaponWrapper>();
        knife.meleeWeaponSO = new MeleeScriptableObject { weaponName = weaponName };
        knife.hasEvents = true;
        Transform deployed = Child(knife.transform, "BladeDeployed");
        deployed.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        deployed.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material() };
        foreach (string name in colliders)
        {
            Child(deployed, name).gameObject.AddComponent<Collider>();
        }
        if (withFolded)
        {
            Child(knife.transform, "BladeFolded").gameObject.AddComponent<MeshRenderer>();
        }
        return knife;
    }

    private void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Time moves before the update, so a deltaTime of zero leaves the clock where it was.
            Time.unscaledTime += Time.deltaTime;
            mod.OnUpdate();
        }
    }

    /// <summary>
    /// Il2CppArrayBase exposes only Length and an indexer, so the names are read by index.
    /// </summary>
    private static string[] Names<T>(Il2CppArrayBase<T> items) where T : Component =>
        Enumerable.Range(0, items.Length).Select(i => items[i].name).ToArray();

    /// <summary>
    /// Passing true finds the collider whether or not the blade or its parent is active.
    /// </summary>
    private static Collider BladeCollider(MeleeWeaponWrapper knife) =>
        knife.transform.Find("StilettoBlade").GetComponentInChildren<Collider>(true);

    [Fact]
    public void LoaderCreatesPluginFromMelonInfo()
    {
        Assert.IsType<Plugin>(mod);
    }

    [Fact]
    public void SceneLoadUpgradesEachStilettoOnceAndRescanFindsLaterOnes()
    {
        // Five colliders are given; the asserts expect the first four to move into the new blade
        // and TipColliderGuard to stay behind.
        MeleeWeaponWrapper knife = Knife("Stiletto Knife", true, "BladeCollider", "BladeCollider (1)", "TipCollider", "SliceTrigger", "TipColliderGuard");
        MeleeWeaponWrapper other = Knife("Karambit", true, "BladeCollider");
        mod.OnSceneWasLoaded(0, "Level");

        Transform deployed = knife.transform.Find("BladeDeployed");
        Transform folded = knife.transform.Find("BladeFolded");
        Transform blade = knife.transform.Find("StilettoBlade");
        Assert.Same(deployed.GetComponent<MeshFilter>().sharedMesh, blade.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(deployed.GetComponent<MeshRenderer>().sharedMaterials, blade.GetComponent<MeshRenderer>().sharedMaterials);
        // The order matches creation order because the children search runs depth-first.
        Assert.Equal(new[] { "BladeCollider", "BladeCollider (1)", "TipCollider", "SliceTrigger" }, Names(blade.GetComponentsInChildren<Collider>(true)));
        Assert.Equal(new[] { "TipColliderGuard" }, Names(deployed.GetComponentsInChildren<Collider>(true)));
        Assert.False(deployed.gameObject.activeSelf || folded.gameObject.activeSelf);
        Assert.False(deployed.GetComponent<MeshRenderer>().enabled || folded.GetComponent<MeshRenderer>().enabled);
        Assert.False(knife.hasEvents);
        Assert.Contains("Stiletto: upgraded 'Stiletto Knife'", log.ToString());
        // A weapon with any other name is expected to keep its events and its active
        // BladeDeployed.
        Assert.True(other.hasEvents && other.transform.Find("BladeDeployed").gameObject.activeSelf);

        Frames(1);
        // The overload with a value checks that exactly one transform is named StilettoBlade, so
        // the frame's scan did not add a second blade.
        Assert.Single(Names(knife.GetComponentsInChildren<Transform>(true)), "StilettoBlade");
        Assert.DoesNotContain("[WARNING]", log.ToString());

        // The last scan ran at 1/60 s, so the next one is due 0.15 s later.
        MeleeWeaponWrapper late = Knife("Stiletto Knife", true, "BladeCollider");
        Time.unscaledTime = 0.16f;
        mod.OnUpdate();
        Assert.Null(late.transform.Find("StilettoBlade"));
        // 0.17 passes the due time of 1/60 + 0.15, about 0.1667, so this update rescans and
        // upgrades the late knife.
        Time.unscaledTime = 0.17f;
        mod.OnUpdate();
        Assert.NotNull(late.transform.Find("StilettoBlade"));
    }

    [Fact]
    public void KnivesMissingPartsAreWarnedAboutAndOnlyMissingCollidersRetried()
    {
        // unfoldable has no BladeFolded, and bare has no colliders under BladeDeployed.
        MeleeWeaponWrapper unfoldable = Knife("Stiletto Knife", false, "BladeCollider");
        MeleeWeaponWrapper bare = Knife("Stiletto Knife", true);
        mod.OnSceneWasLoaded(0, "Level");

        Assert.Contains("[WARNING] Stiletto: found a Stiletto named 'Stiletto Knife' but it has no BladeDeployed/BladeFolded", log.ToString());
        Assert.Contains("[WARNING] Stiletto: no blade colliders", log.ToString());
        Assert.True(unfoldable.hasEvents && bare.hasEvents);
        Assert.True(unfoldable.transform.Find("BladeDeployed").gameObject.activeSelf);
        Assert.Null(bare.transform.Find("StilettoBlade"));

        // Once a collider is in place, one frame's rescan is expected to upgrade bare while
        // leaving unfoldable alone.
        Child(bare.transform.Find("BladeDeployed"), "BladeCollider").gameObject.AddComponent<Collider>();
        Frames(1);
        Assert.NotNull(bare.transform.Find("StilettoBlade"));
        Assert.Null(unfoldable.transform.Find("StilettoBlade"));
    }

    [Fact]
    public void PressFoldsEveryBladeOnceAndCollidersWaitForOpen()
    {
        MeleeWeaponWrapper knife = Knife("Stiletto Knife", true, "BladeCollider");
        MeleeWeaponWrapper spare = Knife("Stiletto Knife", true, "BladeCollider");
        mod.OnSceneWasLoaded(0, "Level");
        Frames(1);
        Collider collider = BladeCollider(knife);
        Transform blade = knife.transform.Find("StilettoBlade");
        Quaternion folded = Quaternion.Euler(180f, 0f, 0f);

        // The press frame does not move the blade, yet its colliders go off at once. At 1400
        // degrees a second and 1/60 s a frame the fold then takes eight frames, and the held
        // button flips nothing more.
        inputs.RightSecondaryButtonState.Active = true;
        // With deltaTime at zero the blade cannot turn, which lets the test check the colliders on
        // the press frame by itself.
        Time.deltaTime = 0f;
        Frames(1);
        Assert.False(collider.enabled);
        Time.deltaTime = 1f / 60f;
        for (int frame = 1; frame <= 9; frame++)
        {
            Frames(1);
            Assert.False(collider.enabled);
            // An exact match works because RotateTowards returns the target itself once the
            // remaining angle fits in one step.
            Assert.Equal(frame >= 8, blade.localRotation.Equals(folded));
        }
        Assert.Equal(folded, spare.transform.Find("StilettoBlade").localRotation);
        Assert.False(BladeCollider(spare).enabled);

        inputs.RightSecondaryButtonState.Active = false;
        Frames(1);
        inputs.LeftSecondaryButtonState.Active = true;
        // At 1400 degrees a second this step turns 173 of the 180 degrees.
        Time.deltaTime = 173f / 1400f;
        Frames(1);
        Assert.False(collider.enabled); // 7 degrees from open
        Time.deltaTime = 2f / 1400f;
        Frames(1);
        Assert.True(collider.enabled); // 5 degrees from open
    }

    [Fact]
    public void ButtonHeldAcrossSceneLoadLeavesNewKnifeOpen()
    {
        // The button is already down before the knife exists, so the test expects no fold until it
        // is released and pressed again.
        inputs.RightSecondaryButtonState.Active = true;
        Frames(1);
        MeleeWeaponWrapper knife = Knife("Stiletto Knife", true, "BladeCollider");
        mod.OnSceneWasLoaded(1, "Next");
        Frames(1);
        Assert.True(BladeCollider(knife).enabled);

        inputs.RightSecondaryButtonState.Active = false;
        Frames(1);
        inputs.RightSecondaryButtonState.Active = true;
        Frames(1);
        Assert.False(BladeCollider(knife).enabled);
    }

    [Fact]
    public void DestroyedKnifeIsDroppedAndDummyFlipsAreLoggedOnce()
    {
        MeleeWeaponWrapper knife = Knife("Stiletto Knife", true, "BladeCollider");
        MeleeWeaponWrapper lost = Knife("Stiletto Knife", true, "BladeCollider");
        mod.OnSceneWasLoaded(0, "Level");
        GameObject.Destroy(lost.gameObject);
        Frames(1);

        GameObject dummy = knife.transform.Find("BladeDeployed").gameObject;
        // Each change of the dummy is held for two frames, yet the regex below expects one log
        // line per change.
        dummy.SetActive(true);
        Frames(2);
        dummy.SetActive(false);
        Frames(2);
        string[] flips = Regex.Matches(log.ToString(), @"SetActive is still firing on 'Stiletto Knife' \(dummy active=(\w+)\)")
            .Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "True", "False" }, flips);
    }
}
