namespace EvnoRex
{
    public static class NotificationSettings
    {
        /// <summary>
        /// Kept in memory only; every start begins with all three true.
        /// </summary>
        public static bool EnableNotifications { get; set; } = true;
        public static bool ShowEventNotifications { get; set; } = true;
        public static bool ShowBackgroundNotification { get; set; } = true;
    }
}
