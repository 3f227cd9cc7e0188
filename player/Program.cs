// The start of the editor: the part the Unity engine plays when it launches the player. It creates
// the scene's objects, runs the [RuntimeInitializeOnLoadMethod] methods in their order and runs the
// frame loop until Application.Quit, whose code it returns.
using System.Reflection;
using MiroRo.Core;
using UnityEngine;

namespace MiroRo.Player
{
    public static class Program
    {
        public static int Main()
        {
            Assembly editor = typeof(GameManager).Assembly;
            EngineLoop.RunInitializers(editor, RuntimeInitializeLoadType.SubsystemRegistration);
            EngineLoop.RunInitializers(editor, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            EngineLoop.RunInitializers(editor, RuntimeInitializeLoadType.BeforeSplashScreen);
            EngineLoop.RunInitializers(editor, RuntimeInitializeLoadType.BeforeSceneLoad);

            // The scene: the main camera and the GameManager, which builds everything else.
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            new GameObject("GameManager").AddComponent<GameManager>();

            EngineLoop.RunInitializers(editor, RuntimeInitializeLoadType.AfterSceneLoad);
            return EngineLoop.Run();
        }
    }
}
