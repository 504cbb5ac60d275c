using System.Net.Sockets;
using System.Text.Json;

namespace EvroNex.Core.Protocol;

/// <summary>Host->Viewer durum metni / hata nedeni.</summary>
public sealed record StatusMsg(string Text);
