// Stand-in for Unity's SceneManagement: the stand-in has one scene, built by the player; loading only logs. Part of the engine stand-in (see README).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";

        public bool isLoaded => true;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}
