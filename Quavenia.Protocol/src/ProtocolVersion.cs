/*
 * Holds a major.minor protocol version, limited to the ushort range with a major of at least 1;
 * deserialized values pass the same checks.
 */
namespace Quavenia.Protocol;

public sealed record ProtocolVersion
{
    public int Major { get; }
    public int Minor { get; }

    [System.Text.Json.Serialization.JsonConstructor]
    public ProtocolVersion(int major, int minor)
    {
        if (major is < 1 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(major), "Protocol major must be between 1 and 65535.");
        if (minor is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(minor), "Protocol minor must be between 0 and 65535.");
        Major = major;
        Minor = minor;
    }

    /// <summary>
    /// For example, (2, 5) prints as "2.5".
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}";
}
