namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// What the platform decides about the client's running: whether it should run at all, pausing
    /// it, and clearing the browser cookies of a sign-in.
    /// </summary>
    public interface IPlatformTools
    {
        bool ShouldIBeRunning { get; }
        bool Pause { set; }
        void ClearCookies();

        /// <summary>
        /// How long the user of the session has not used the computer, in seconds; 0 where the
        /// client has no user.
        /// </summary>
        int UserSecondsIdle => 0;
    }

    /// <summary>
    /// Always reports that it should run. Setting Pause does nothing.
    /// </summary>
    public class NullPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;
        public bool Pause
        {
            set
            {
                // no-op
            }
        }

        public virtual void ClearCookies()
        {
            // no-op
        }
    }

    public class AlwaysOnHeadlessPlatformTools : IPlatformTools
    {
        /// <summary>
        /// Running exactly while not paused.
        /// </summary>
        public bool ShouldIBeRunning => !Pause;
        public bool Pause { get; set; }

        public void ClearCookies()
        {
            // no-op
        }
    }
}
