namespace Shared.Client.App.Interfaces
{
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
