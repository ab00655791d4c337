using System;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// The viewer's general settings, held in memory and set by the frontend. Every change
    /// raises SettingsChanged.
    /// </summary>
    public class GeneralSettings
    {
        public static readonly GeneralSettings Instance = new GeneralSettings();

        public event EventHandler SettingsChanged;

        /// <summary>
        /// Maximum number of recent sessions kept of each type.
        /// </summary>
        public int MaximumListSize
        {
            get
            {
                return maximumListSize;
            }
            set
            {
                maximumListSize = value;
                NotifySettingsChanged();
            }
        }

        /// <summary>
        /// Whether the host's visual effects are managed on the first connect.
        /// </summary>
        public bool ManageVisualEffects
        {
            get
            {
                return manageVisualEffects;
            }
            set
            {
                manageVisualEffects = value;
                NotifySettingsChanged();
            }
        }

        /// <summary>
        /// Whether the host screen is blanked on the first connect.
        /// </summary>
        public bool BlankHostScreen
        {
            get
            {
                return blankHostScreen;
            }
            set
            {
                blankHostScreen = value;
                NotifySettingsChanged();
            }
        }

        /// <summary>
        /// Whether the host's console input is suppressed on the first connect.
        /// </summary>
        public bool SuppressHostConsoleInput
        {
            get
            {
                return suppressHostConsoleInput;
            }
            set
            {
                suppressHostConsoleInput = value;
                NotifySettingsChanged();
            }
        }

        /// <summary>
        /// Whether a new clipboard channel shares the clipboard automatically.
        /// </summary>
        public bool EnableAutoShareClipboard
        {
            get
            {
                return enableAutoShareClipboard;
            }
            set
            {
                enableAutoShareClipboard = value;
                NotifySettingsChanged();
            }
        }

        private void NotifySettingsChanged()
        {
            if (null != SettingsChanged)
                SettingsChanged(this, new EventArgs());
        }

        // private stuff
        private int maximumListSize = 10;
        private bool manageVisualEffects;
        private bool blankHostScreen;
        private bool suppressHostConsoleInput;
        private bool enableAutoShareClipboard;
    }
}
