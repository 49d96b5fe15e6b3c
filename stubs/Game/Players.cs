// Stand-in for the game's own components that the mod talks to: the marker on a beast that a
// player on this machine controls, and the component that lets beasts grab an object.
using UnityEngine;

namespace Game
{
    /// <summary>Sits on the beast of a player playing on this machine.</summary>
    public class LocalPlayer : MonoBehaviour { }

    /// <summary>Makes its object grabbable by beasts, through its collider and body.</summary>
    public class Grabbable : MonoBehaviour
    {
        public Collider Collider;
        public Rigidbody Body;
    }
}
