// Stand-in for the game's own classes, not the real ones: only the fields that the mod reads and writes.
using UnityEngine;

namespace Il2Cpp;

public class MeleeWeaponWrapper : MonoBehaviour
{
    public MeleeScriptableObject meleeWeaponSO;
    public bool hasEvents;
}

public class MeleeScriptableObject
{
    public string weaponName;
}
