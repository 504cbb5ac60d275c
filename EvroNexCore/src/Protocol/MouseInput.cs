using System.Net.Sockets;
using System.Text.Json;

namespace EvroNex.Core.Protocol;

/// <summary>
/// Viewer->Host: fare girdisi.
/// </summary>
public readonly record struct MouseInput(int X, int Y, MouseAction Action, short Data);
