/*
 * Describes a call notification with a title, text, image, key, a list of buttons and a table of
 * click actions. Each button carries a label, callback names, an optional OnClick delegate that
 * receives the button and the call, a close-after-click flag and a free Tag. RegisterAction hashes
 * the caller's key with DravaViaAPI.MD5 before storing it, so any lookup in Actions must use the
 * returned hash and not the original key.
 */
using System;
using System.Collections.Generic;
using DravaVia.API.Data;

namespace DravaVia.API {

    public class CallNotifyButton {

        #region Properties

        public string Text { get; set; } = null;
        public string CallBackFunc { get; set; } = null;
        public string ScriptFunctionName { get; set; } = null;
        public Action<CallNotifyButton, Call> OnClick { get; set; } = null;

        public bool CloseAfterClick = false;
        public object Tag { get; set; } = null;

        #endregion
    }

    public class CallNotifyInfo {

        #region Properties

        public string ImageUrl { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }

        public Dictionary<string, Action<string, Call>> Actions { 
            get {
                // The lock only covers fetching the reference, so callers get the live dictionary
                // that RegisterAction also changes.
                lock (actions) {
                    return actions;
                }
            } 
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Registers an action and returns the hashed key it is stored under
        /// </summary>
        public string RegisterAction(string key, Action<string, Call> onClick) 
        {
            lock (actions) {
                key = DravaViaAPI.MD5( key );
                if (actions.ContainsKey(key)) {
                    actions.Remove(key);
                }
                actions.Add(key, onClick);
                return key;
            }
        }

        #endregion
        #region Static data

        private Dictionary<string, Action<string, Call>> actions = new Dictionary<string, Action<string, Call>>();

        public List<CallNotifyButton> Buttons = new List<CallNotifyButton>();


        #endregion
    };
}
