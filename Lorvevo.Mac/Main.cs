using AppKit;

namespace Lorvevo.Mac
{
    static class MainClass
    {
        // The AppDelegate comes from the application scene of Main.storyboard.
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
