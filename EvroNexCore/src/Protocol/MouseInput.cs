namespace EvroNex.Core.Protocol;

/// <summary>
/// Viewer->Host: fare girdisi.
/// </summary>
public readonly record struct MouseInput(int X, int Y, MouseAction Action, short Data);
