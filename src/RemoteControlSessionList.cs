using System;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Contains a list of remote control session information.
    /// Updates based on changes in the workspace configuration, or
    /// if preloaded with null value in the configuration key does
    /// not update the worspace configuration.
    /// </summary>
    public class RemoteControlSessionList
    {
        // delegates setup
        public delegate void ItemsAddedHandler(object sender, List<RemoteControlSessionInfo> e);
        /// <summary>
        /// Both events carry lists, so one notification can report many items; single changes are
        /// wrapped in a one-element list.
        /// </summary>
        public delegate void ItemsRemovedHandler(object sender, List<RemoteControlSessionInfo> e);
        // events
        public event ItemsAddedHandler ItemsAdded;
        public event ItemsRemovedHandler ItemsRemoved;

        /// <summary>
        /// Create an instance of the list
        /// </summary>
        /// <param name="configurationKey">key value to store the configuration items in, or null if none</param>
        /// <param name="listSize">number of items</param>
        public RemoteControlSessionList(string configurationKey = null, int listSize = 0)
        {
            // The dictionary is created before the configuration is loaded, because
            // RefreshListFromConfig fills it and it is also the lock object.
            this.sessionList = new Dictionary<string, RemoteControlSessionInfo>();
            this.configurationKey = configurationKey;

            // Without a configuration key this does nothing and the list starts empty.
            RefreshListFromConfig();
        }

        /// <summary>
        /// Create a new remote control session or find an existing one in the list
        /// insert it into the list and return back the information
        /// </summary>
        /// <param name="gatewayProtocol">IP protocol of gateway</param>
        /// <param name="gatewayAddress">IP address of gateway</param>
        /// <param name="gatewayPort">IP port of gateway</param>
        /// <param name="itemType">Host or recording</param>
        /// <param name="itemKey">actual key of the item</param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="hostname">optional hostname to display as received</param>
        /// <returns>newly created remote control session</returns>
        public RemoteControlSessionInfo CreateOrFind(string gatewayProtocol, String gatewayAddress, int gatewayPort, RemoteControlSessionInfo.ItemTypeEnum itemType,
                                                                String itemKey, String username, String password,
                                                                String hostname, string token, int hostCaps)
        {
            //Sync to prevent modifying the list object being used somewhere else
            lock (this.sessionList)
            {
                //Items might have changed via config editor or something else
                RefreshListFromConfig();

                //generate the key for the newly seen session
                string sessionKey = GenerateKey(gatewayProtocol, gatewayAddress, gatewayPort, itemKey, username);
                //see if we already have an instance of the same session
                RemoteControlSessionInfo sessionInfo = Find(sessionKey);

                // The key compares protocol, address, port, item key and username, so the same
                // host under another user is a separate session.
                if (null == sessionInfo)
                {
                    sessionInfo = new RemoteControlSessionInfo(gatewayProtocol, gatewayAddress, gatewayPort, itemType,
                                                                itemKey, username, password, hostname, token, hostCaps);
                    //setup key for future reference
                    sessionInfo.SessionKey = sessionKey;

                    //setup the parent class to callback on change
                    if(configurationKey != null)
                        sessionInfo.PropertyChange += RemoteControlSessionInfoPropertyChange;
                    //store the session in the list
                    this.sessionList[sessionKey] = sessionInfo;

                    // Notify that we've added a new session
                    NotifyItemsAdded(sessionInfo);

                }
                else if(token != "")
                {
                    // A known session keeps its token when the caller passes an empty one; null is
                    // not equal to "" and so overwrites it.
                    sessionInfo.Token = token;
                }

		        if (sessionInfo != null)
		        {
                    // Set on both new and existing sessions, so the latest capabilities and
                    // hostname win; setting the hostname also saves the configuration.
                    sessionInfo.HostCaps = hostCaps;
			        //update the hostname (sessionName)
			        sessionInfo.Hostname = hostname;
                }

		        return sessionInfo;
	        }
	    }



        /// <summary>
        /// Create or find a remote control session given a URL
        /// </summary>
        /// <param name="uri">URL to parse</param>
        /// <returns>Remote control session information</returns>
        public RemoteControlSessionInfo CreateOrFind(Uri uri)
        {
            Dictionary<string, string> query = null;

            // from uri query
            string queryString = uri.Query;
            // Uri.Query includes the leading '?', which has to be removed before the pairs are
            // split.
            if (queryString.Length > 0 && queryString[0] == '?')
            {
                queryString = queryString.Substring(1);
            }
            // Keys come back lower-cased, so the lookups below use lower-case names.
            query = Utils.ConvertQueryToDictionary(queryString);

            //get values out
            string gatewayspecifier = Utils.ExtractFromDictionary(query, "gatewayspecifier", "");
            string gatewayprotocol = Utils.ExtractFromDictionary(query, "gatewayprotocol", "");
            string hostkey = Utils.ExtractFromDictionary(query, "hostkey", "");
            string hostname = Utils.ExtractFromDictionary(query, "hostname", "");

            //A "w" parameter replaces the host key
            string w = Utils.ExtractFromDictionary(query, "w", "");
            string sessionKey = Utils.ExtractFromDictionary(query, "sessionkey", "");
            string username = Utils.ExtractFromDictionary(query, "username", "");
            string password = Utils.ExtractFromDictionary(query, "password", "");
            string viewonly = Utils.ExtractFromDictionary(query, "viewonly", "");
            string hostCaps = Utils.ExtractFromDictionary(query, "hostcaps", "");
            string recordingname = Utils.ExtractFromDictionary(query, "sessionname", "");
            string recordingpath = Utils.ExtractFromDictionary(query, "t", "");

            // The host key is replaced by the "w=" prefix plus the w value, which also changes the
            // session key built from it.
            if (w != "") hostkey = "w=" + w;


            // check universal parameters
            if (gatewayspecifier == "")
            {
                throw new WebConsoleURLException(strings.Message_InvalidURL_MissingGatewayAddress);
            }
            if (sessionKey == "" && hostkey == "")
            {
                throw new WebConsoleURLException(strings.Message_InvalidURL_MissingHostOrSession);
            }
            if (gatewayprotocol == "")
            {
                throw new WebConsoleURLException(strings.Message_InvalidURL_MissingGatewayProtocol);
            }


            // parse protocol and port
            string[] parts;
            int gatewayport = 0;
            string gatewaytransport = "WS"; // TCP/IP as default
                // The protocol has the form "transport|port", for example "WSS|8443"; the part
                // after '|' is optional.
                parts = gatewayprotocol.Split ('|');

                gatewaytransport = parts [0];
                gatewaytransport = gatewaytransport.Trim().ToUpper();
                // TCP and TCP/IP count as WS, and SSL counts as WSS; everything else is rejected
                // before any session is created.
                if (gatewaytransport == "WS" || gatewaytransport == "TCP" || gatewaytransport == "TCP/IP")
                {
                    gatewaytransport = "WS";
                }

                else if (gatewaytransport == "WSS" || gatewaytransport == "SSL")
                {
                    gatewaytransport = "WSS";
                }
                else if (gatewaytransport == "UDP")
                {
                    throw new WebConsoleURLException(strings.Message_InvalidURL_UDPProtocolNOTSupported);
                }
                else
                {
                    throw new WebConsoleURLException(string.Format(strings.Message_InvalidURL_UnsupportedProtocol_Formatted, gatewaytransport));
                }

                if (parts.Length > 1)
                {
                    try{
                        // Only FormatException is turned into a URL error; a value out of int
                        // range throws OverflowException from int.Parse and is not wrapped.
                        gatewayport = int.Parse (parts [1]);
                    } catch (FormatException e) {
                        throw new WebConsoleURLException (strings.Message_InvalidURL_InvalidPort);
                    }
                }
                else
                {
                    // Default ports: 2303 for WS and 443 for WSS.
                    gatewayport = 2303;
                    if (gatewaytransport == "WSS")
                    {
                    gatewayport = 443;
                    }
                }

                //strip away port if exists
                parts = gatewayspecifier.Split(':');
                // Anything after the first ':' is dropped, and the port always comes from the
                // protocol part; an unbracketed IPv6 address would be cut at its first colon.
                if (parts.Length > 1)
                {
                    gatewayspecifier = parts[0];
                }


                int hostcaps = -1; //Set debug value, could be neg
                // A missing or bad hostcaps keeps the -1 (every capability), as the other
                // CreateOrFind does.
                int parsedCaps;
                if (int.TryParse(hostCaps, out parsedCaps))
                    hostcaps = parsedCaps;


                // Add the session to the list of known sessions
                RemoteControlSessionInfo session = CreateOrFind(gatewaytransport, gatewayspecifier, gatewayport,
                    hostkey != "" ? RemoteControlSessionInfo.ItemTypeEnum.Host : RemoteControlSessionInfo.ItemTypeEnum.Recording, 
                    hostkey != "" ? hostkey : sessionKey,
                    username, password, hostkey != "" ? hostname : recordingname, recordingpath, hostcaps);
                // View-only is forced by any viewonly value or by a host without input control; it
                // is never cleared here.
                if (viewonly != "" || !session.SupportsInputControl)
                    session.ViewOnly = true;
                return session;
        }


        /// <summary>
        /// Adds an already created remote control session into a list, perhaps to be added into a configuration, if configurationKey is set.
        /// </summary>
        /// <param name="session">Already created remote remote control session</param>
        public void AddExisting(RemoteControlSessionInfo session)
        {
            // sync lock, because we might be modifying the list through the config editor
            lock (this.sessionList)
            {
                //Items might have changed via config editor or something else
                RefreshListFromConfig();

                //if we do not already have an item in the list
                if (false == this.sessionList.ContainsKey(session.SessionKey))
                {
                    //setup in list
                    this.sessionList.Add(session.SessionKey, session);
                    // Notify that we've added a new session
                    NotifyItemsAdded(session);

                    // Subscribes only for configuration-backed lists, so the active list never
                    // writes configuration.
                    if(configurationKey != null)
                        session.PropertyChange += RemoteControlSessionInfoPropertyChange;
                    UpdateConfig();
                }
            }
        }


        /// <summary>
        /// Find a remote control session based on a session key
        /// </summary>
        /// <param name="sessionKey">session key</param>
        /// <returns>Existing remote control session or null if not found</returns>
        public RemoteControlSessionInfo Find(string sessionKey)
        {
            // Reads without taking the lock.
            if(this.sessionList.ContainsKey(sessionKey))
                return this.sessionList[sessionKey];
	        else
		        return null;
        }


        private void RefreshListFromConfig()
        {
            // nothing to do, probably no need to update the configuration ever
            if (configurationKey == null)
                return;

            //Prepare to see what things should remain in the list or removed
            List<RemoteControlSessionInfo> removeItems = new List<RemoteControlSessionInfo>();

            //initially all list items are candidates for removal
            if (null != sessionList)
            {
                foreach (RemoteControlSessionInfo item in sessionList.Values)
                {
                    removeItems.Add(item);
                }
            }

            List<RemoteControlSessionInfo> addItems = new List<RemoteControlSessionInfo>();

            //load existing state
            List<Dictionary<String, String>> list;

            // The configuration holds a list of string dictionaries, one per session, written by
            // UpdateConfig.
            Global.Handler.GetValue(configurationKey, out list);

            //merge the stored items
            if (null != list)
            {
                //Parse all existin items
                foreach (Dictionary<String, String> item in list)
                {
                    // A stored entry without "key" throws KeyNotFoundException here, outside the
                    // try block, and ends the refresh.
                    if (sessionList.ContainsKey(item["key"]))
                    {
                        // Keep the current item
                        removeItems.Remove(sessionList[item["key"]]);
                    }
                    else
                    {
                        try
                        {
                            // create new item
                            RemoteControlSessionInfo newItem = new RemoteControlSessionInfo(item["gatewayProtocol"], item["gatewayAddress"], int.Parse(item["gatewayPort"]),
                                                (item["itemType"] == "host" ? RemoteControlSessionInfo.ItemTypeEnum.Host : RemoteControlSessionInfo.ItemTypeEnum.Recording),
                                                item["itemKey"], item["username"], "", item["hostname"], "", -1);

                            if (item.ContainsKey("hadToken"))
                            {
                                // Set after construction because the empty token passed in has
                                // just reset HadToken to false.
                                newItem.HadToken = string.Compare(item["hadToken"], "true", StringComparison.OrdinalIgnoreCase) == 0;
                            }

                            if (item.ContainsKey("supportedAuthMethods"))
                            {
                                newItem.SupportedAuthMethods = item["supportedAuthMethods"];
                                // Assumes "pimSignonInfo" is present whenever
                                // "supportedAuthMethods" is, which UpdateConfig always writes.
                                newItem.PimSignonInfoAsString = item["pimSignonInfo"];
                            }

                            newItem.SessionKey = item["key"];

                            if (item.ContainsKey("lastConnectTime"))
                            {
                                // Saved in RFC1123 ("r") format as UTC; DateTime.Parse reads it
                                // back as local time.
                                newItem.LastConnectTime = DateTime.Parse(item["lastConnectTime"]);
                            }


                            if (item.ContainsKey("hostCaps"))
                            {
                                newItem.HostCaps = int.Parse(item["hostCaps"]);
                            }

                            // Detect changes to the item
                            if(configurationKey != null)
                                newItem.PropertyChange += RemoteControlSessionInfoPropertyChange;

                            // Add to list
                            sessionList[newItem.SessionKey] = newItem;

                            // Add the new item to the add queue
                            addItems.Add(newItem);
                        }
                        catch (Exception ex)
                        {
                            // A malformed entry is skipped with a warning; the refresh goes on
                            // with the other entries.
                            Debug.Log.WriteWarning(2097152UL, "Error while parsing session list from configuration: {0}", ex.Message);
                        }
                    }
                }


                //Notify all removed events

                //detach from being notified to us later
                foreach (RemoteControlSessionInfo rci in removeItems)
                {
                    // Items missing from the configuration are taken out of sessionList,
                    // unsubscribed and reported as removed.
                    sessionList.Remove(rci.SessionKey);
                    rci.PropertyChange -= RemoteControlSessionInfoPropertyChange;
                }

                // Notify that sessions has been removed from the list
                NotifyItemsRemoved(removeItems);

                //add newly added items
                NotifyItemsAdded(addItems);

            }

        }



        /// <summary>
        /// Return the RemoteControlSessionInfo class based on it's sessionKEy
        /// </summary>
        public RemoteControlSessionInfo this[string index]
        {
            get { return Find(index); }
        }

        /// <summary>
        /// Remove a remote control session in the list based on a session key
        /// </summary>
        /// <param name="sessionKey">session key</param>
        public void Remove(string sessionKey)
        {
            // sync lock, because we might be modifying the list through the config editor
            lock (this.sessionList)
            {
                RemoteControlSessionInfo session = Find(sessionKey);

                if (null != session)
                {
                    //remove and de-register the session from us
                    sessionList.Remove(sessionKey);

                    if(configurationKey != null)
                        session.PropertyChange -= RemoteControlSessionInfoPropertyChange;
                    //Notify that we've removed a session
                    NotifyItemsRemoved(session);
                }

                //During edit, update the configuration with any changes
                UpdateConfig();
            }
        }

        /// <summary>
        /// A enumerator for the sessionkeys
        /// it returns a list of keys sorted by the last connect time. 
        /// </summary>
        public IEnumerable<string> Keys
        {
            
            get
            {
                // sync lock, so the copy and the sort do not run while another thread changes the list
                lock (this.sessionList)
                {
                    List<string> valueList = new List<string>(sessionList.Keys);
                    // Sorted newest first by LastConnectTime, and the result is a fresh copy, so
                    // callers can remove sessions while looping over it.
                    valueList.Sort(new RemoteControlSessionSortByLastConnectComparer(sessionList));
                    return valueList;
                }
            }
        }

        /// <summary>
        /// Used to update the configuration
        /// </summary>
        public void Save()
        {
            UpdateConfig();
        }

		private void UpdateConfig()
		{
            // nothing to do, probably no need to update the configuration ever
            if (configurationKey == null)
                return;

			List<Dictionary<String, String>> list = new List<Dictionary<String, String>>();
			foreach (RemoteControlSessionInfo sessionInfo in sessionList.Values)
			{
                Dictionary<string, string> dict = new Dictionary<string, string>();

                dict["gatewayProtocol"] = sessionInfo.GatewayProtocol;
                dict["gatewayAddress"] = sessionInfo.GatewayAddress;
                dict["gatewayPort"] = string.Format("{0}", sessionInfo.GatewayPort);
                dict["itemType"] = (sessionInfo.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Host) ? "host" : "recording";
                dict["itemKey"] = sessionInfo.ItemKey;
                dict["username"] = sessionInfo.Username;
                dict["hostname"] = sessionInfo.Hostname;
                dict["key"] = sessionInfo.SessionKey;

                // Stored as UTC with the "r" format so the value can be parsed back the same way.
                dict["lastConnectTime"] = sessionInfo.LastConnectTime.ToUniversalTime().ToString("r");
                // Check if signon is required based on authentication method.
                dict["supportedAuthMethods"] = sessionInfo.SupportedAuthMethods;
                dict["pimSignonInfo"] = sessionInfo.PimSignonInfoAsString;

                // Keeps whether a token was used without storing the token itself.
                dict["hadToken"] = sessionInfo.HadToken ? "true" : "false";
                dict["hostCaps"] = sessionInfo.HostCaps.ToString();
                list.Add(dict);

			}

            //Update config
            if(configurationKey != null)
                Global.Handler.SetValue(configurationKey, list);
		}

        /// <summary>
        /// Generates a session key based on a set of parameters of a session (gateway protocl, address, port, itemkey and used ID)
        /// </summary>
        /// <param name="gatewayProtocol">IP protocol of gateway</param>
        /// <param name="gatewayAddress">IP address of gateway</param>
        /// <param name="gatewayPort">IP port of gateway</param>
        /// <param name="itemKey">actual key of the item</param>
        /// <param name="username">User who owns this item, if under configuration</param>
        /// <returns></returns>
        private string GenerateKey(string gatewayProtocol, String gatewayAddress, int gatewayPort, string itemKey, string username)
        {
            // Example: "WSS-gw.example-443-w=abc-user". A '-' inside a part can make two different
            // sessions produce the same key.
            return string.Format("{0}-{1}-{2}-{3}-{4}", gatewayProtocol, gatewayAddress, gatewayPort, itemKey, username);
        }

        private void RemoteControlSessionInfoPropertyChange(RemoteControlSessionInfo sender)
        {
            UpdateConfig();
        }

        private void NotifyItemsAdded(RemoteControlSessionInfo item)
        {
            NotifyItemsAdded(new List<RemoteControlSessionInfo>(new RemoteControlSessionInfo[] { item }));
        }

        private void NotifyItemsRemoved(RemoteControlSessionInfo item)
        {
            NotifyItemsRemoved(new List<RemoteControlSessionInfo>(new RemoteControlSessionInfo[] { item }));
        }

        /// <summary>
        /// Used when the size of the list changes, some items are added
        /// </summary>
        /// <param name="itemsAdded">Newly added items</param>
        private void NotifyItemsAdded(List<RemoteControlSessionInfo> itemsAdded)
        {
            // Notify that we've added some sessions
            if (null != ItemsAdded)
                ItemsAdded(this, itemsAdded);
        }

        /// <summary>
        /// Used when the size of the list changes, some items are removed
        /// </summary>
        /// <param name="itemsRemoved">Items that were removed</param>
        private void NotifyItemsRemoved(List<RemoteControlSessionInfo> itemsRemoved)
        {
            // Notify that we've removed some sessions
            if (null != ItemsRemoved)
                ItemsRemoved(this, itemsRemoved);
        }

        // private stuff
        private Dictionary<string, RemoteControlSessionInfo> sessionList;
        private string configurationKey;

        // Sorts session keys by last connect time, most recent first
        private class RemoteControlSessionSortByLastConnectComparer : IComparer<string>
        {
            // Dictionary holding the session objects to use in the sort lookup
            private Dictionary<string, RemoteControlSessionInfo> sourceDictionary;

            // Default Ctor, takes as arguemtn the source to use
            public RemoteControlSessionSortByLastConnectComparer(Dictionary<string, RemoteControlSessionInfo> source)
            {
                // Holds the live dictionary, not a copy; a key removed during a sort throws
                // KeyNotFoundException.
                sourceDictionary = source;
            }

            /// <summary>
            /// Function to compare individual objects in the list.
            /// </summary>
            /// <param name="x">session key x in list</param>
            /// <param name="y">session key y in list</param>
            /// <returns>1 - item b is more recent, 0 item a and item b equal, -1 item a is more recent</returns>
            public int Compare(string x, string y)
            {
                // Figure out which item is more recent
                return sourceDictionary[y].LastConnectTime.CompareTo(sourceDictionary[x].LastConnectTime);
            }
        }
    }
}
