using System;
using System.Collections.Generic;
using System.Linq;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Provides creation and updating of the server list of views.
    /// </summary>
	public class RemoteControlSessionManager
	{
		public static RemoteControlSessionManager Instance;


        //Events
        public event EventHandler RecentListChanged;
        public event EventHandler ActiveListChanged;

        /// <summary>
        /// The active list has no configuration key and exists only in memory; the recent list is
        /// loaded from "RecentRemoteControlSessions".
        /// </summary>
        public RemoteControlSessionManager()
        {
			//Watch active remote control sessions there is no currenly configruation
			//for holding the list or initializing it
            activeSessions = new RemoteControlSessionList();
            activeSessions.ItemsAdded += ActiveRemoteControlSessionListItemsAdded;
            activeSessions.ItemsRemoved += ActiveRemoteControlSessionListItemsRemoved;

			//Create list of known remote control sessions
            recentSessions = new RemoteControlSessionList("RecentRemoteControlSessions");
            recentSessions.ItemsAdded += RemoteControlSessionListItemsAdded;
            recentSessions.ItemsRemoved += RemoteControlSessionListItemsRemoved;




            //Watch for connection state changes in the recnt sessions
            // add event listener to all of the recent sessions
            foreach (string key in recentSessions.Keys)
            {
                // Sessions loaded by the constructor were reported to ItemsAdded before these
                // handlers were attached, so they are subscribed here.
                recentSessions[key].StatusChange += RemoteControlSessionStatusChanged;
            }

            GeneralSettings.Instance.SettingsChanged += GeneralSettingsChangedHandler;
        }
            
        /// <summary>
        /// Create or find a previous remote control session.
        /// Last time connect time is updated, as well as configuration.
        /// </summary>
        /// <param name="uri">uri to parse</param>
        /// <returns>remote control session</returns>
        public RemoteControlSessionInfo CreateOrFind(Uri uri)
        {
            //Create and update the session
            RemoteControlSessionInfo retval = recentSessions.CreateOrFind(uri);
            // Starting the session stamps LastConnectTime, so this session sorts first and
            // survives the trim below.
            StartSession(retval);

            //Track the session as active
            activeSessions.AddExisting(retval);

            //Resize list if needed
            TrimRecentItems();

            //Save current configuration
            recentSessions.Save();

            return retval;
        }

        /// <summary>
        /// Create or open an existing conneciton to a remote control session
        /// </summary>
        /// <param name="gatewayProtocol">protocol to gateway</param>
        /// <param name="gatewayAddress">address of target gateway</param>
        /// <param name="gatewayPort"></param>
        /// <param name="itemType"></param>
        /// <param name="itemKey"></param>
        /// <param name="hostname"></param>
        /// <returns></returns>
        public RemoteControlSessionInfo CreateOrFind(string gatewayProtocol, String gatewayAddress, int gatewayPort, RemoteControlSessionInfo.ItemTypeEnum itemType,
                                                                String itemKey, String hostname)
        {
            RemoteControlSessionInfo retval = recentSessions.CreateOrFind(gatewayProtocol, gatewayAddress, gatewayPort, itemType,
                                                                itemKey, "", "", hostname, "", -1);
            StartSession(retval);

            activeSessions.AddExisting(retval);

            //Resize list if needed
            TrimRecentItems();

            //Save current configuration
            recentSessions.Save();

            return retval;
        }

        /// <summary>
        /// Does nothing when a controller is already attached, so calling it again does not
        /// reconnect.
        /// </summary>
        public void StartSession(RemoteControlSessionInfo session) {
	        // Start a RC session if one is not already connected...
	        if (session.RCSession == null) {

		        RemoteControlSessionController remoteControlSession = new RemoteControlSessionController(session);
		        remoteControlSession.ConnectionClosed += OnRemoteControlSessionConnectionClosed;
		        // The controller is attached before Connect, so status events raised during
		        // connect already see RCSession set.
		        session.RCSession = remoteControlSession;

		        remoteControlSession.Connect();
		        session.LastConnectTime = DateTime.Now;

		        //Fire events to update UI lists...
		        NotifyRecentListChanged();
            }
	    }

        /// <summary>
        /// Find an existing remote control session based on session key
        /// </summary>
        /// <param name="index">session key to find</param>
        /// <returns>remote control session or null if not found</returns>
        public RemoteControlSessionInfo this[string index]
        {
            get
            {
                RemoteControlSessionInfo retval = recentSessions.Find(index);
                // Active sessions are searched only when the key is not in the recent list.
                if (retval == null)
                {
                    retval = activeSessions.Find(index);
                }
                return retval;
            }
        }

        /// <summary>
        /// Obtains a list of recent remote control session keys that can later be
        /// looked up for actual connection objects
        /// </summary>
        /// <returns>list of sesion keys</returns>
        public IEnumerable<string> GetRecentRemoteControlSessions()
        {
            return GetRecentSessionsOfType(RemoteControlSessionInfo.ItemTypeEnum.Host);
        }

        /// <summary>
        /// Obtains a list of recent remote control recordings (created from other remote control sessions
        /// that later can later be looked up for actual connection objects
        /// </summary>
        /// <returns>list of sesion keys</returns>
        public IEnumerable<string> GetRecordingSessions()
        {
            return GetRecentSessionsOfType(RemoteControlSessionInfo.ItemTypeEnum.Recording);
        }

        
        /// <summary>
        /// Maximum number of recent items of each type, from the GeneralSettings.MaximumListSize
        /// setting
        /// </summary>
        private int MaxRecentItems
        {
            get
            {
                return GeneralSettings.Instance.MaximumListSize;
            }
        }

        public void RemoveRecentSession(string sessionKey)
        {
            recentSessions.Remove(sessionKey);
        }

		public void SystemSuspend()
		{
			foreach(var item in activeSessions.Keys)
			{
				if(activeSessions[item] != null && activeSessions[item].RCSession != null)
				{
					activeSessions[item].RCSession.Suspend();
				}
			}
		}

		public void SystemAwake()
		{
			foreach(var item in activeSessions.Keys)
			{
				if(activeSessions[item] != null && activeSessions[item].RCSession != null)
				{
					activeSessions[item].RCSession.Awake();
				}
			}
		}

		#region Private methods

		// private stuff
        private RemoteControlSessionList activeSessions;
        private RemoteControlSessionList recentSessions;


        private IEnumerable<string> GetRecentSessionsOfType(RemoteControlSessionInfo.ItemTypeEnum type)
        {
            List<string> retval = new List<string>();

            foreach(string item in recentSessions.Keys)
                if(recentSessions[item].ItemType == type)
                    retval.Add(item);


            return retval;
        }

        void RemoteControlSessionStatusChanged(RemoteControlSessionInfo sender, RemoteControlSessionInfo.RemoteControlSessionStatus status)
        {
			if (status == RemoteControlSessionInfo.RemoteControlSessionStatus.Idle)
			{
				// Going idle removes the session from the active list and resets view-only, which
				// is valid only while connected.
				activeSessions.Remove(sender.SessionKey);
				// Reset the viewonly flag, valid only when session is active
				sender.ViewOnly = false;
			}
			else if (status == RemoteControlSessionInfo.RemoteControlSessionStatus.Active)
				activeSessions.AddExisting(sender);
        }


        /// <summary>
        /// Keys are newest first, so for each type the oldest sessions beyond the limit are
        /// removed; for example with a limit of 2 and three hosts, the oldest host goes.
        /// </summary>
        private void TrimRecentItems()
        {
            //Enforce maximum limits on list
            List<string> removeindices = new List<string>();
            int hostcount = 0;
            int recordingcount = 0;
            int maxnum = MaxRecentItems;

            foreach(string sessionkey in recentSessions.Keys)
            {
                RemoteControlSessionInfo session = recentSessions[sessionkey];
                if(session.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Host) {
                    hostcount++;
                    if(hostcount > maxnum) {
                        removeindices.Add(session.SessionKey);
                    }
                } 
                else if (session.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Recording) {
                    recordingcount++;
                    if(recordingcount > maxnum) {
                        removeindices.Add(session.SessionKey);
                    }
                }
            }

            foreach(string sessionkey in removeindices)
            {
                recentSessions.Remove(sessionkey);
            }      
        }

        private void RemoteControlSessionListItemsAdded(object sender, List<RemoteControlSessionInfo> ItemsAdded)
        {
            foreach (RemoteControlSessionInfo newItem in ItemsAdded)
            {
                newItem.StatusChange += RemoteControlSessionStatusChanged;
                // Fires once for each item, not once per batch.
                NotifyRecentListChanged();
            }
        }

        private void RemoteControlSessionListItemsRemoved(object sender, List<RemoteControlSessionInfo> ItemsRemoved)
        {
            foreach (RemoteControlSessionInfo removeItem in ItemsRemoved)
            {
                removeItem.StatusChange -= RemoteControlSessionStatusChanged;
                NotifyRecentListChanged();
            }
        }

        /// <summary>
        /// Event handler for connection closed events from the controllers
        /// </summary>
        /// <param name="SessionInfo"></param>
        void OnRemoteControlSessionConnectionClosed(RemoteControlSessionInfo SessionInfo)
        {
            //By this time it should already be removed from the list of active sessions

            // Remove handler also from the controller
            SessionInfo.RCSession.ConnectionClosed -= OnRemoteControlSessionConnectionClosed;
            // Clearing the controller lets a later StartSession create a new connection.
            SessionInfo.RCSession = null;
        }

        private void ActiveRemoteControlSessionListItemsAdded(object sender, List<RemoteControlSessionInfo> ItemsAdded)
        {
            NotifyActiveListChanged();
        }

        private void ActiveRemoteControlSessionListItemsRemoved(object sender, List<RemoteControlSessionInfo> ItemsRemoved)
        {
            NotifyActiveListChanged();
        }

        // Support function to notify active list listeners, no actual data sent in the notification
        private void NotifyActiveListChanged()
        {
            if (null != ActiveListChanged)
                ActiveListChanged(this, new EventArgs());
        }

        /// <summary>
        /// Notify listeners that the recent list has changed, no actual data sent in the notification
        /// </summary>
        private void NotifyRecentListChanged()
        {
            if (null != RecentListChanged)
                RecentListChanged(this, new EventArgs());
        }

        private void GeneralSettingsChangedHandler(object sender, EventArgs e)
        {
            TrimRecentItems();
        }

        #endregion
    }
}
