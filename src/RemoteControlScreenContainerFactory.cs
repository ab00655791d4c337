namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Creates the screen container of each remote control session. The frontend that uses this
    /// library subclasses it, handing in its own container, and sets Instance before a session
    /// is started.
    /// </summary>
    public abstract class RemoteControlScreenContainerFactory
    {
        public static RemoteControlScreenContainerFactory Instance;

        /// <summary>
        /// Creates the container that shows the given session.
        /// </summary>
        /// <param name="sessionInfo">session to show</param>
        /// <returns>a new container for the session</returns>
        public abstract IRemoteControlScreenContainer CreateRemoteControlScreenContainer(RemoteControlSessionInfo sessionInfo);
    }
}
