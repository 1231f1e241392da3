// Stand-in for the Unity engine's scene management: loading a scene by name makes it the active one.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene s_ActiveScene;

        public static Scene GetActiveScene()
        {
            return s_ActiveScene;
        }

        public static void LoadScene(string sceneName)
        {
            s_ActiveScene = new Scene { name = sceneName };
        }
    }
}
