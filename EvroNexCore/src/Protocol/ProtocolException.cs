namespace EvroNex.Core.Protocol;

/// <summary>Bozuk/kötüye kullanılan veri.</summary>
public sealed class ProtocolException(string message) : Exception(message);
