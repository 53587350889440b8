/*
 * Load first subscribes to the API's add-on actions and add-on setting changes, which are routed
 * to add-ons by identifier. It then scans the DLLs of each subfolder and creates one instance of
 * every concrete DravaViaAddon type. Each instance goes through InitStage1 with its assembly and
 * then InitStage2 with the API, and its Initialized event starts it. Stop stops all loaded
 * add-ons.
 */
using DravaVia.API;
using DravaVia.Global;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DravaVia
{
    /// <summary>
    /// Loads the add-ons (each in a subfolder of its own in the Addons folder beside DravaVia.exe),
    /// initialises them against the API, starts them once initialised and hands them what the
    /// server sends for them.
    /// </summary>
    class AddonLoader
    {
        internal readonly List<DravaViaAddon> Addons = new List<DravaViaAddon>();

        public void Load(DravaViaAPI api, string folder)
        {
            // Goes to every loaded add-on whose Identifier equals the one sent, and to none when
            // nothing matches. Matching returns a new list, so ForEach runs over a snapshot.
            api.AddonAction += (identifier, action, arguments) => Matching(identifier).ForEach(addon => addon.OnAddonAction(action, arguments));
            api.AddonSettingsChanged += (identifier, name, oldValue, newValue) => Matching(identifier).ForEach(addon => addon.SettingChanged(name, oldValue, newValue));
            if (!Directory.Exists(folder)) return;

            // Only DLLs exactly one level down are loaded; files directly in folder or in deeper
            // subfolders are not searched.
            foreach (var file in Directory.GetDirectories(folder).SelectMany(subfolder => Directory.GetFiles(subfolder, "*.dll")))
            {
                Assembly assembly;
                Type[] types;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                    // GetTypes throws when any type can't be loaded, so the whole DLL is skipped
                    // and its error is logged.
                    types = assembly.GetTypes();
                }
                catch (Exception ex)
                {
                    Log.Write("Add-on " + file + " not loaded: ", ex);
                    continue;
                }

                // A type equal to one already in Addons is not created a second time.
                foreach (var type in types.Where(t => typeof(DravaViaAddon).IsAssignableFrom(t) && !t.IsAbstract && !Addons.Any(a => a.GetType() == t)))
                {
                    var addon = (DravaViaAddon)Activator.CreateInstance(type);
                    addon.InitStage1(assembly);
                    // Subscribed before InitStage2 hands the add-on the API, so an Initialized
                    // raised from then on reaches this handler.
                    addon.Initialized += initialized => initialized.Start();
                    addon.Invalid += invalid => Log.Write("Add-on " + invalid.Name + " is not known to the server");
                    // Calls an add-on asks for always open the start-call window, never start
                    // automatically, and carry no line.
                    addon.OnStartCall += (number, metadata) => CallNotification.StartCall(number, "", false, metadata);
                    Addons.Add(addon);
                    Log.Write("Add-on " + addon.Name + " " + addon.VersionString + " loaded from " + file);
                    addon.InitStage2(api);
                }
            }
        }

        public void Stop()
        {
            Addons.ForEach(addon => addon.Stop());
        }

        private List<DravaViaAddon> Matching(string identifier)
        {
            return Addons.Where(addon => addon.Identifier == identifier).ToList();
        }
    }
}
