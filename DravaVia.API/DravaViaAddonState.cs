/*
 * Lists the states an addon can be in, from available to restart required.
 */
namespace DravaVia.API
{
    public enum DravaViaAddonState{
        Available = 0,
        Installed = 1,
        Downloading = 2,
        RestartRequired = 3
    }
}
