using Ralnovia.Core.Keys;

namespace Ralnovia.Platform.Input;

// One global key to register with RegisterHotKey. WatchRelease asks for HotkeyReleased when
// the key goes up again (hold-to-talk combos).
public sealed record HotkeyRegistration(int Id, KeyCombo Combo, bool WatchRelease);

// A registration RegisterHotKey refused, with its Win32 error (1409: another app holds the key).
public sealed record HotkeyFailure(HotkeyRegistration Registration, int Error);
