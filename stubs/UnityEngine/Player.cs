// Stand-in for Unity's player state (Cursor, Time, Application, Screen): plain values that the host sets.
namespace UnityEngine
{
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        public static int frameCount { get; set; }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1024;
        public static int height { get; set; } = 744;
    }
}
