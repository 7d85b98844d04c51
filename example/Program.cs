// Plays MelonLoader's and the game's part: builds a scene with one Stiletto Knife, creates the mod
// through the assembly's MelonInfo attribute, loads the scene and runs 30 frames with two presses of B.
using System;
using System.Reflection;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.ControllerInput;
using MelonLoader;
using UnityEngine;

// The knife copies the game's layout: BladeDeployed carries a mesh, a material and two colliders,
// and an empty BladeFolded sits beside it.
GameObject knife = new GameObject("Stiletto");
MeleeWeaponWrapper wrapper = knife.AddComponent<MeleeWeaponWrapper>();
wrapper.meleeWeaponSO = new MeleeScriptableObject { weaponName = "Stiletto Knife" };
Transform deployed = Child(knife.transform, "BladeDeployed");
deployed.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
deployed.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material() };
Child(deployed, "BladeCollider").gameObject.AddComponent<Collider>();
Child(deployed, "TipCollider").gameObject.AddComponent<Collider>();
Child(knife.transform, "BladeFolded");
HVRGlobalInputs inputs = new GameObject("Inputs").AddComponent<HVRGlobalInputs>();
HVRGlobalInputs.Instance = inputs;

MelonInfoAttribute info = Assembly.Load("StilettoMelonMod").GetCustomAttribute<MelonInfoAttribute>();
// SystemType carries the class named in the assembly's attribute, so the mod is created by
// reflection, as the loader does it.
MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnSceneWasLoaded(0, "Example");

for (int frame = 1; frame <= 30; frame++)
{
    Time.deltaTime = 1f / 60f;
    Time.unscaledTime += Time.deltaTime;
    // B is down only on frames 2 and 16, so each press lasts one frame and is released on the
    // next.
    inputs.RightSecondaryButtonState.Active = frame == 2 || frame == 16;
    mod.OnUpdate();

    Transform blade = knife.transform.Find("StilettoBlade");
    // Passing true finds the first collider even when it sits under an inactive object.
    bool on = blade.GetComponentInChildren<Collider>(true).enabled;
    // The angle is measured from identity, which this line treats as the open pose.
    Console.WriteLine($"frame {frame}: blade {Quaternion.Angle(blade.localRotation, Quaternion.identity):0} degrees from open, colliders {(on ? "on" : "off")}");
}

static Transform Child(Transform parent, string name)
{
    Transform child = new GameObject(name).transform;
    // Passing false keeps the identity local pose instead of recomputing it from world space.
    child.SetParent(parent, false);
    return child;
}
