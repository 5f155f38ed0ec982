/*
 * Process-wide static flags and the shared tray object, set up by the startup context and read by
 * timers, restart logic and popups.
 */
namespace LanviRia
{
    public static class Globals
    {
        public static TrayStatusAndMenu TrayStatusAndMenu { get; set; }

        //Watchdog Enabled Flag. For advanced troubleshooting purposes
        public static bool WATCHDOG_ENABLED { get; set; } = true;
        

        public static bool ISREADY { get; set; } = false;

        public static bool SHOW_NOTIFICATIONS { get; set; } = true;

    }
}
