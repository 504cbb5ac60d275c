namespace EvroNex.Core.Protocol;

/// <summary>Host->Viewer durum metni / hata nedeni.</summary>
public sealed record StatusMsg(string Text);
