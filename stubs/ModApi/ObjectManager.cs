// Stand-in for the game's mod API: the mod's object manager.
using UnityEngine;

namespace ModTool
{
    public static class ObjectManager
    {
        // Returns a new material with the original's shader and values, owned by the named mod.
        public static Material Instantiate(Material original, string modName)
        {
            return new Material(original);
        }
    }
}
