/*
 * Names three choices as one enumerated value: RunAgain, ActivateWindows and SendKeys.
 */
namespace DortaRa.WGApp
{
    public enum AppActivation
    {
        RunAgain, ActivateWindows, SendKeys
    }
}
