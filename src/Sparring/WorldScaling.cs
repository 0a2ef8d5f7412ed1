using System;
using HarmonyLib;

namespace ZendeTra.Sparring
{
    /// <summary>
    /// While a partner is being instantiated, the game's level scaling is skipped, so the new
    /// partner stays at level 1 and carries only the stats its snapshot gives it. Outside a spawn
    /// scope every SetLevel call runs as usual.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class WorldScaling
    {
        private static int spawnDepth;

        /// <summary>
        /// Opens a spawn scope; disposing it closes the scope. Scopes may nest.
        /// </summary>
        internal static IDisposable EnterSpawn()
        {
            spawnDepth++;
            return new Scope();
        }

        private static bool Prefix() => spawnDepth == 0;

        private sealed class Scope : IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                spawnDepth--;
            }
        }
    }
}
