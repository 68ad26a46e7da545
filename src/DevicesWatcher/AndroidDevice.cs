namespace DevicesWatcher;

/// <summary>
/// Entry of uno.android.json: an emulator image (type "avd", empty state), or a device or running
/// emulator listed by `adb devices -l` (type "device" or "emulator", adb's state).
/// </summary>
public record AndroidDevice(string Identifier, string Name, string Type, string State);
