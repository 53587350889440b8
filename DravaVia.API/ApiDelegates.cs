/*
 * Declares the callback signatures the API uses to hand results and events back to callers: log
 * messages, setting and key changes, registration, downloaded files, connection transitions,
 * notifications, call events, actions, paged listings and API call success or failure. Each
 * delegate only fixes the parameters a handler receives.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

using PmApi = DravaVia.API;
using Data = DravaVia.API.Data;

namespace DravaVia.API
{
    public delegate void LogDelegate(object message);
    public delegate void KeyChangedDelegate(string new_client_key);
    public delegate void SettingChangedDelegate(string settingName, object oldValue, object newValue);
    public delegate void RegisteredDelegate(string account_uid, string client_key);
    public delegate void FileReadyDelegate(string filepath);
    public delegate void PingReadyDelegate(NameValueCollection versions, NameValueCollection checksums);
    /// <summary>
    /// Both the previous and the new state are passed, so a handler can react to a specific
    /// transition such as Connecting to Connected rather than only to the current state.
    /// </summary>
    public delegate void ConnectionStateDelegate(ConnectionState oldState, ConnectionState newState);
    public delegate void NotificationDataDelegate(string title, string text, string img, string number, string url);
    public delegate void SignalDelegate();
    public delegate void StartCallDelegate(string number, NameValueCollection metadata);
    public delegate void DataReadyDelegate<T>(T data);
    public delegate void StringsReadyDelegate(string language_code, Dictionary<string, string> strings);
    public delegate void SignalSourceDelegate(Data.Source source);

    /// <summary>
    /// Generic form of the listing callbacks; the contact and call variants below have the same
    /// parameters but are separate delegate types, so a handler of one cannot be assigned where
    /// another is expected without wrapping it.
    /// </summary>
    public delegate void ListingDelegate<T>(List<T> list, Data.PagingInfo info);
    public delegate void ContactListingDelegate(List<Data.Contact> contacts, Data.PagingInfo info);
    public delegate void CallListingDelegate(List<Data.Call> calls, Data.PagingInfo info);

    public delegate void SignalDravaViaAddonDelegate(DravaViaAddon addon);
    public delegate void CallDelegate(Data.Call call);
    public delegate void CallNotifyInfoDelegate(Data.Call call, CallNotifyInfo info);
    public delegate void CallActionDelegate(string action, Data.Call call, Data.ActionArguments arguments);
    public delegate void CallUpdatedDelegate(Data.Call call, CallState state);

    public delegate void ClientActionDelegate(string action, Data.ActionArguments arguments);
    public delegate void InstanceActionDelegate(string identifier, string action, Data.ActionArguments arguments); 
    public delegate void AddonActionDelegate(string identifier, string action, Data.ActionArguments arguments);
    public delegate void AddonSettingChangedDelegate(string identifier, string settingName, object oldValue, object newValue);
    
    public delegate void ApiCallSuccessDelegate(JsonObject result);
    /// <summary>
    /// The name of the failing call comes first, then an Errors code and a text message.
    /// </summary>
    public delegate void ApiErrorDelegate(string call, Errors error, string message);

    
}
