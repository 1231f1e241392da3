// Stand-in for the game's mod API: the game's scenes and their built-in names.
using System.Collections.Generic;
using HeatGlobals;

namespace HeatAPI
{
    public class HeatAPI
    {
        private static readonly Dictionary<SceneEntry.SceneID, string> s_SceneNames = new Dictionary<SceneEntry.SceneID, string>
        {
            { SceneEntry.SceneID.MAIN_MENU, "MainMenu" },
            { SceneEntry.SceneID.GARAGE, "Garage" },
            { SceneEntry.SceneID.CITY, "City" },
        };

        public static HeatAPI Instance { get; } = new HeatAPI();

        public string SceneName(SceneEntry.SceneID scene)
        {
            return s_SceneNames[scene];
        }
    }
}

namespace HeatGlobals
{
    public class SceneEntry
    {
        public enum SceneID
        {
            MAIN_MENU,
            GARAGE,
            CITY,
            MODDED_SCENE,
        }
    }
}
