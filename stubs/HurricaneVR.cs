// Stand-in for HurricaneVR, not the real framework: whoever plays the game sets Instance and the
// button states; the hand and socket are empty markers.
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.ControllerInput
{
    public class HVRGlobalInputs : MonoBehaviour
    {
        public static HVRGlobalInputs Instance;
        public HVRButtonState LeftSecondaryButtonState;
        public HVRButtonState RightSecondaryButtonState;
    }

    public struct HVRButtonState
    {
        public bool Active;
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRHandPhysics : MonoBehaviour
    {
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRSocket : MonoBehaviour
    {
    }
}
