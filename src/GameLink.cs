using System.Collections.Generic;
using Game;
using UnityEngine;

namespace GangBeastsChaos
{
    /// <summary>
    /// Asks the game which beasts belong to the players on this machine.
    /// </summary>
    static class GameLink
    {
        public static void LocalPlayerRoots(List<Transform> into)
        {
            into.Clear();
            foreach (LocalPlayer p in UnityEngine.Object.FindObjectsOfType<LocalPlayer>()) into.Add(p.transform);
        }
    }
}
