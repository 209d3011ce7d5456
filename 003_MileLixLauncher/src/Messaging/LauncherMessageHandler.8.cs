namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
    }
}
