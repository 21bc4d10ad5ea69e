/*
 * KeySlot holds four strings per stored key; BookKeyMeta groups the KDF settings, a password slot
 * and an optional recovery slot.
 */
namespace Braretor.Data;

public sealed record KeySlot(string Salt, string Nonce, string Ciphertext, string Tag);

public sealed record BookKeyMeta
{
    public int Version { get; init; } = 1;
    public required KdfParams Kdf { get; init; }
    public required KeySlot PasswordSlot { get; set; }
    public KeySlot? RecoverySlot { get; init; }
    public string? PasswordHint { get; init; }
    public RecoveryPolicy Policy { get; init; }

    /// <summary>
    /// Shallow copy: the new instance shares the same Kdf and slot records.
    /// </summary>
    public BookKeyMeta Copy() => this with { };
}
