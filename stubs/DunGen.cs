// Stand-in for the host game's dungeon generator (DunGen): the runtime dungeon and its generator, each with the root the facility is built under.
using UnityEngine;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public GameObject Root;
    }

    public class DungeonGenerator
    {
        public GameObject Root;
    }
}
