using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace CodeSafe.Core;

/// <summary>Ein laufender Salsa20-Schlüsselstrom; jeder Aufruf macht dort weiter, wo der letzte aufhörte.</summary>
internal sealed class Salsa20Stream
{
    private readonly Salsa20Engine _engine = new();

    public Salsa20Stream(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv) =>
        _engine.Init(true, new ParametersWithIV(new KeyParameter(key), iv));

    /// <summary>Verknüpft die Daten an Ort und Stelle mit dem Schlüsselstrom.</summary>
    public void Xor(byte[] data) => _engine.ProcessBytes(data, 0, data.Length, data, 0);
}

/// <summary>Ein laufender ChaCha20-Schlüsselstrom nach RFC 7539 (12-Byte-Nonce), ab dem Blockzähler counter.</summary>
internal sealed class ChaCha20Stream
{
    private readonly ChaCha7539Engine _engine = new();

    public ChaCha20Stream(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, uint counter)
    {
        _engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
        // Die Engine beginnt bei Block 0; für einen späteren Zähler werden die Blöcke davor verworfen.
        var skip = new byte[64];
        for (uint i = 0; i < counter; i++) _engine.ProcessBytes(skip, 0, 64, skip, 0);
    }

    public void Xor(byte[] data) => _engine.ProcessBytes(data, 0, data.Length, data, 0);
}
