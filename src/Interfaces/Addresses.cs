/*
 * Holds the IPC channel name and service URI format shared by the launcher and its clients.
 */
namespace Brarovo.Front.Automation.Launcher.Interfaces
{
    public static class Addresses
    {
        public const string FrontLauncherChannelName = "FrontLauncher";

        // {0} is the launcher's file version
        public const string FrontLauncherServiceUriFormat = "FrontLauncher_{0}";
    }
}
