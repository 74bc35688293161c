/*
 * Lists four startup states, one of them disabled by Windows.
 */
using Ralnovia.Core.Logging;
using Windows.ApplicationModel;

namespace Ralnovia.Platform;

public enum StartupState
{
    Unavailable,
    Off,
    On,
    DisabledByWindows,
}
