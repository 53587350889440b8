/*
 * Defines the integer-backed enumerations shared by the API: call priorities, message tokens,
 * device info keys, connection states, error codes, call direction and state, and contact types.
 * Every member has an explicit number, so reordering the declarations leaves the values unchanged.
 */
using System;

namespace DravaVia.API
{
    /// <summary>
    /// Numbers rise in steps of ten from Realtime (0) to Idle (40).
    /// </summary>
    public enum ApiCallPriority{  
        Realtime=0,
        High=10,
        Normal=20,
        Low=30,
        Idle=40
    }

    public enum Token
    {
        RESET = 0,
        PING = 1,
        PONG = 2,
        HELLO = 3,
        WELCOME = 4,
        UNAUTHORIZED = 5,
        BYE = 6,

        CLIENT_SETTING_CHANGED = 7,
        SOURCE_SETTING_CHANGED = 8,
        ADDON_SETTING_CHANGED = 9,

        ADDON_ACTION = 10,

        CALL_UPDATED = 12,

        CALL_ACTION = 14,
        CLIENT_ACTION = 15
    }

    public enum DeviceInfoIdentifier{
        MachineName = 0,
        MachineIdentifier = 1,
        UserIdentifier = 2,
        AppVersion = 3,
        TempFolder = 4,
    }

    public enum ConnectionState{
        /// <summary>
        /// Uninitialized is 0, so it is the value of any ConnectionState field not yet assigned.
        /// </summary>
        Uninitialized = 0,
        NotConnected = 1,
        Connecting = 2,
        Connected = 3,
        Unauthorized = 4,
        Error = 5,
        Delayed = 6
    }

    public enum Errors {
        Unknown = 0,
        Exception = 1,
        RequestCancelled = 2,
        INVALIDCREDS = 3,
        CREDS_USED_ELSEWHERE = 4,
        UNKNOWNCLIENT = 5,
        ORPHANCLIENT =6,
        NOTFOUND = 7,
        UNKNOWNAPP = 8,
        UNKNOWNACCOUNT = 9,
        ACCOUNTNOTFOUND = 10,
        NOSERVER = 11,
        SHORTENING = 12,
        CONTACTNOTFOUND = 13,
        INVALIDNUMBER = 14,
        NUMBERINFONOTFOUND = 15,
        SOURCENOTFOUND = 16,
        UNKNOWNLANGUAGE =17,
        MESSAGENOTFOUND  = 18,
        FORBIDDEN = 19,
        DISABLED  = 20,
        INSUFFICIENT_DATA = 21,
        CALLNOTFOUND = 22,
        TRIAL_EXPIRED = 23
    }

    public enum CallDirection{
        /// <summary>
        /// All is -1, outside the 0 and 1 used by the two actual directions.
        /// </summary>
        All=-1, 
        In = 0, 
        Out = 1
    }

    public enum CallState
    {
        Ringing = 0,
        Connected = 1,
        Disconnected = 2
    }

    public enum ContactType{
        UNSPECIFIED = 0,
        PERSON = 1,
        COMPANY = 2,
        COMPANY_CONTACT = 3
    }

}
