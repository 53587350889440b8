/*
 * Addon UI contract: a display caption, plus a typed Init that receives the API and its addon.
 */
using DravaVia.API.Data;
using DravaVia.API.Internal;

namespace DravaVia.API
{
    public interface IDravaViaAddonUI
    {
        string Caption { get; }
    }

    public interface IDravaViaAddonUI<T> : IDravaViaAddonUI
    {
        void Init(DravaViaAPI api, T addon);
    }
}
