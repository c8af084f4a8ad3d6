// Stand-in for the Unity engine: the running player. persistentDataPath is the folder the player
// was given; this is a Linux desktop player, not the editor.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Application
    {
        static string s_PersistentDataPath;

        // the folder given to the player (set by UnityEngine.StandIn.PlayerLoop.Init)
        public static string persistentDataPath
        {
            get => s_PersistentDataPath ?? Path.GetFullPath(Directory.GetCurrentDirectory());
            internal set => s_PersistentDataPath = value;
        }

        // the player's data folder, inside the folder the player was given (so dataPath/.. is that folder)
        public static string dataPath => Path.Combine(persistentDataPath, "L2_Data");

        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static bool runInBackground { get; set; } = true;

        public static void Quit() => StandIn.PlayerLoop.RequestQuit();

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        static int s_Width = 1280;
        static int s_Height = 720;

        public static int width => s_Width;
        public static int height => s_Height;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        // the window size stays fixed: there is no window to resize
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
