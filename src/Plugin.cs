/*
 * Replaces the two fixed blade poses of each melee weapon whose scriptable object is named
 * Stiletto Knife with one generated blade that swings on a hinge. Each scene load and a periodic
 * scan find these weapons and upgrade each one once. The upgrade copies the blade mesh onto a new
 * transform, moves the blade colliders under it, and hides and deactivates the original pose
 * objects. Every frame, a press of either secondary button toggles all tracked blades. Each blade
 * then turns toward its target pose, and its colliders are on only near the open pose.
 */
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(StilettoMelonMod.Plugin), "StilettoMelonMod", "1.0.0", null)]

namespace StilettoMelonMod;

public class Plugin : MelonMod
{
    private class Blade
    {
        /// <summary>
        /// Hinge and dummy both hold the original deployed-pose object and serve only as probes for
        /// destruction and activity; moving is the transform that rotates.
        /// </summary>
        public Transform hinge;
        public Transform moving;
        public Transform dummy;
        public Collider[] colliders;
        public MeleeWeaponWrapper wrapper;
        /// <summary>
        /// This is the target pose, not the current angle.
        /// </summary>
        public bool deployed;
        public bool dummyWasActive;
    }

    private static readonly Quaternion DeployedRot = Quaternion.Euler(0f, 0f, 0f);
    /// <summary>
    /// Folded is half a turn about local X, so a full toggle sweeps 180 degrees.
    /// </summary>
    private static readonly Quaternion FoldedRot = Quaternion.Euler(180f, 0f, 0f);
    private const string WeaponName = "Stiletto Knife";
    private const string DeployedName = "BladeDeployed";
    private const string FoldedName = "BladeFolded";
    private const string BladeColliderName = "BladeCollider";
    private const string TipColliderName = "TipCollider";
    private const string SliceTriggerPrefix = "SliceTrigger";

    /// <summary>
    /// Degrees per second for RotateTowards; at 90 frames per second each step is about 15.6
    /// degrees, so a full swing takes about twelve frames.
    /// </summary>
    private const float Speed = 1400f;
    private const float ColliderEpsilon = 6f;

    private const float RescanSeconds = 0.15f;
    private readonly List<Blade> blades = new List<Blade>();
    /// <summary>
    /// Instance IDs of upgraded deployed-pose objects, so repeated scans upgrade each weapon only
    /// once.
    /// </summary>
    private readonly HashSet<int> seenHinges = new HashSet<int>();
    private float nextScan;

    /// <summary>
    /// Button state from the previous poll, used to detect the moment of the press.
    /// </summary>
    private bool anyPressed;
    private bool inputsSeen;

    private static bool IsMovingCollider(string name)
    {
        // Blade and slice colliders match by prefix, and the tip matches only by its exact name;
        // any other collider stays under the original pose object.
        return name.StartsWith(BladeColliderName) || name == TipColliderName || name.StartsWith(SliceTriggerPrefix);
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // A scene load forces an immediate scan and marks the button as held, so a button still
        // held across the load does not count as a fresh press.
        nextScan = 0f;
        anyPressed = true;
        UpgradeAll();
    }

    public override void OnUpdate()
    {
        PollButton();

        // The scan uses unscaled time, so it keeps running when the time scale is zero, while the
        // rotation below uses scaled delta time.
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + RescanSeconds;
            UpgradeAll();
        }

        // Iterates backwards so that RemoveAt does not skip the next entry.
        for (int i = blades.Count - 1; i >= 0; i--)
        {
            Blade blade = blades[i];
            if (blade.hinge == null)
            {
                blades.RemoveAt(i);
                continue;
            }

            bool active = blade.hinge.gameObject.activeSelf;
            // dummyWasActive starts false and TryUpgrade deactivates the dummy, so this logs only
            // when something else turns it back on, and then once per change.
            if (active != blade.dummyWasActive)
            {
                blade.dummyWasActive = active;
                MelonLogger.Msg(
                    $"Stiletto: the bundle's baked SetActive is still firing on '{blade.wrapper.transform.name}' (dummy active={active})"
                );
            }

            Quaternion target = blade.deployed ? DeployedRot : FoldedRot;
            blade.moving.localRotation = Quaternion.RotateTowards(blade.moving.localRotation, target, Speed * Time.deltaTime);

            // Folding turns the colliders off at once because deployed is false; opening turns
            // them on only within 6 degrees of the open pose, so a blade in mid-swing cannot hit.
            bool collidersOn = blade.deployed && Quaternion.Angle(blade.moving.localRotation, DeployedRot) < ColliderEpsilon;
            for (int ci = 0; ci < blade.colliders.Length; ci++)
            {
                Collider c = blade.colliders[ci];
                if (c != null && c.enabled != collidersOn)
                {
                    c.enabled = collidersOn;
                }
            }
        }
    }

    private static bool IsInHand(MeleeWeaponWrapper w)
    {
        Transform node = w.transform.parent;
        for (int i = 0; node != null && i++ < 32; node = node.parent)
        {
            if (node.GetComponent<HVRHandPhysics>() != null) return true;
            if (node.GetComponent<HVRSocket>() != null) return true;
        }
        return false;
    }

    private static void LogAncestry(MeleeWeaponWrapper w)
    {
        Transform node = w.transform;
        for (int i = 0; node != null && i++ < 24; node = node.parent)
        {
            List<string> names = new List<string>();
            Il2CppArrayBase<Component> comps = node.GetComponents<Component>();
            for (int ci = 0; ci < comps.Length; ci++)
            {
                if (comps[ci] != null) names.Add(comps[ci].GetType().Name);
            }

            MelonLogger.Msg(
                $"Stiletto: ancestry {i} '{node.name}' active={node.gameObject.activeInHierarchy} " +
                $"[{string.Join(",", names)}]"
            );
        }
    }

    private void PollButton()
    {
        HVRGlobalInputs g = HVRGlobalInputs.Instance;
        // Returns before updating anyPressed, so the last known state carries over until the
        // inputs exist.
        if (g == null) return;

        bool down = g.LeftSecondaryButtonState.Active || g.RightSecondaryButtonState.Active;
        if (!inputsSeen)
        {
            inputsSeen = true;
            MelonLogger.Msg("Stiletto: reading the secondary button from HVRGlobalInputs");
        }
        // Only the press itself toggles, so holding the button toggles once; one press flips every
        // tracked blade.
        if (down && !anyPressed)
        {
            for (int i = 0; i < blades.Count; i++)
            {
                Blade blade = blades[i];
                if (blade.hinge == null) continue;

                blade.deployed = !blade.deployed;
                MelonLogger.Msg(
                    $"Stiletto: B on '{blade.wrapper.transform.name}', deployed={blade.deployed}"
                );
            }
        }
        anyPressed = down;
    }

    private static void DisableVisuals(Transform t)
    {
        // Includes inactive children, so renderers under disabled objects are hidden too.
        Il2CppArrayBase<Renderer> renderers = t.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].enabled = false;
        }
    }

    private static bool HasBladeColliders(Transform source)
    {
        Il2CppArrayBase<Collider> list = source.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < list.Length; i++)
        {
            if (IsMovingCollider(list[i].name))
            {
                return true;
            }
        }
        return false;
    }

    private Transform BuildMovingBlade(Transform source, out Collider[] colliders)
    {
        Transform mover = new GameObject("StilettoBlade").transform;
        // The new transform sits beside the source at its local position and starts open, which
        // matches deployed = true in the new Blade.
        mover.SetParent(source.parent, false);
        mover.localPosition = source.localPosition;
        mover.localRotation = DeployedRot;
        mover.localScale = Vector3.one;

        // Only the first mesh found is copied, together with the materials from a renderer on that
        // same object.
        MeshFilter sourceFilter = source.GetComponentInChildren<MeshFilter>(true);
        if (sourceFilter != null && sourceFilter.sharedMesh != null)
        {
            mover.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
            MeshRenderer sourceRenderer = sourceFilter.GetComponent<MeshRenderer>();
            if (sourceRenderer != null)
            {
                mover.gameObject.AddComponent<MeshRenderer>().sharedMaterials = sourceRenderer.sharedMaterials;
            }
        }

        List<Collider> list = new List<Collider>();
        Il2CppArrayBase<Collider> src = source.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < src.Length; i++)
        {
            if (!IsMovingCollider(src[i].name))
            {
                continue;
            }

            // The colliders keep their world pose and leave the source before TryUpgrade
            // deactivates it, so they stay active and rotate with the mover.
            src[i].transform.SetParent(mover, true);
            list.Add(src[i]);
        }

        colliders = list.ToArray();
        return mover;
    }

    private void UpgradeAll()
    {
        Il2CppArrayBase<MeleeWeaponWrapper> weapons = UnityEngine.Object.FindObjectsOfType<MeleeWeaponWrapper>();
        for (int i = 0; i < weapons.Length; i++)
        {
            MeleeWeaponWrapper m = weapons[i];
            if (m == null) continue;

            MeleeScriptableObject so = m.meleeWeaponSO;
            if (so == null || so.weaponName != WeaponName) continue;

            TryUpgrade(m);
        }
    }

    private void TryUpgrade(MeleeWeaponWrapper w)
    {
        Transform deployed = w.transform.Find(DeployedName);
        Transform folded = w.transform.Find(FoldedName);
        if (deployed == null || folded == null)
        {
            MelonLogger.Warning(
                $"Stiletto: found a Stiletto named '{w.transform.name}' but it has no {DeployedName}/{FoldedName}. The bundle layout changed; update this mod."
            );
            return;
        }

        int id = deployed.GetInstanceID();
        // The ID is claimed before the checks; Add returns false for a weapon that was already
        // upgraded.
        if (!seenHinges.Add(id)) return;

        if (!HasBladeColliders(deployed))
        {
            MelonLogger.Warning("Stiletto: no blade colliders under BladeDeployed; check the builder.");
            // Releases the claim so that a later scan retries.
            seenHinges.Remove(id);
            return;
        }

        // Must run before DisableVisuals and SetActive(false): the colliders have already left the
        // deployed subtree and the copied mesh lives on the new object, so neither is hidden or
        // deactivated.
        Transform moving = BuildMovingBlade(deployed, out Collider[] colliders);

        DisableVisuals(deployed);
        DisableVisuals(folded);

        deployed.gameObject.SetActive(false);
        folded.gameObject.SetActive(false);

        blades.Add(new Blade
        {
            hinge = deployed,
            moving = moving,
            dummy = deployed,
            colliders = colliders,
            wrapper = w,
            deployed = true,
        });

        w.hasEvents = false;

        MelonLogger.Msg(
            $"Stiletto: upgraded '{w.transform.name}' (id {id}), " +
            $"hinged blade on '{moving.name}' with {colliders.Length} collider(s), " +
            $"bundle dummies switched off"
        );
        // Logs the weapon and up to 23 ancestors, numbered from 1, with their component types.
        LogAncestry(w);
    }
}
