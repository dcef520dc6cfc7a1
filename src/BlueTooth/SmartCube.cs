namespace TwistedCube.BlueTooth;

/// <summary>A smart cube identified over Bluetooth: a stand-in, as the device is not here; only
/// `--simulate-smart-cube` makes one.</summary>
public sealed record SmartCube(string Name);
