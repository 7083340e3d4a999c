/*
 * Checks how a session ends and how the runtime object recovers. Shutdown lands with three safes,
 * stops the network and expects the world, views and safe state cleared within a frame. Recovery
 * destroys the runtime and expects a new instance within two frames. After Engine.Quit the patches
 * are off, and destroying the runtime leaves none.
 */
using System.Linq;
using Example;
using IndustrialGoldSafe.Runtime;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    /// <summary>The session's end, a lost runtime, and quitting.</summary>
    public class SessionTests
    {
        [Fact]
        public void ANetworkShutdownEndsTheSessionAndClearsTheWorld() => Fresh.Run(typeof(SessionTests), nameof(Shutdown));

        static void Shutdown()
        {
            Fresh.Start();
            Game.Land(Fresh.Seed, "B");
            Assert.True(Game.StepUntil(() => Game.Safes().Length == 3, 10));
            ulong id = Game.Safes()[0].NetworkObjectId;
            NetworkManager.Singleton.Shutdown();
            Game.Step();
            Assert.True(Fresh.Logged("Safe session ended; world objects, views and pending rewards cleared."));
            // View components on prefabs have no valid scene, so only views placed in a scene must
            // be gone.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<SafeView>(), view => view.gameObject.scene.IsValid());
            Assert.Null(Game.State(id));
        }

        [Fact]
        public void ALostRuntimeIsRecreatedUntilTheGameQuits() => Fresh.Run(typeof(SessionTests), nameof(Recovery));

        static void Recovery()
        {
            Fresh.Start();
            SafeRuntime first = SafeRuntime.Instance;
            UnityEngine.Object.Destroy(first.gameObject);
            Game.Step();
            Game.Step();
            // Two frames are allowed for a new, distinct instance to appear.
            Assert.NotNull(SafeRuntime.Instance);
            Assert.NotSame(first, SafeRuntime.Instance);
            Engine.Quit();
            Assert.False(Fresh.Patched(typeof(RoundManager).GetMethod(nameof(RoundManager.LoadNewLevel))));
            UnityEngine.Object.Destroy(SafeRuntime.Instance.gameObject);
            Game.Steps(.1);
            // After quitting, the destroyed runtime is not recreated.
            Assert.Null(SafeRuntime.Instance);
        }
    }
}
