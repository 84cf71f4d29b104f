namespace EvlaVio.Core.Storage;

/// <summary>The vault's config file on the NAS cannot be read as a vault config.</summary>
public sealed class VaultConfigCorruptException(string message, Exception? inner = null) : Exception(message, inner);
