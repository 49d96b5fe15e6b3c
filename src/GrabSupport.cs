using Game;
using UnityEngine;

namespace GangBeastsChaos
{
    /// <summary>
    /// Hands a spawned prop to the game's grab component; the caller keeps the object inactive
    /// meanwhile, so the component starts with its collider and body already set.
    /// </summary>
    static class GrabSupport
    {
        public static void Make(GameObject go, Collider col, Rigidbody rb)
        {
            Grabbable grab = go.AddComponent<Grabbable>();
            grab.Collider = col;
            grab.Body = rb;
        }
    }
}
