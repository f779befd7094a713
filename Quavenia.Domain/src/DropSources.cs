namespace Quavenia.Domain;

public static class DropSources
{
    /// <summary>
    /// Deterministic per-kill source id. The same run and index always
    /// produce the same id.
    /// </summary>
    public static Guid Kill(Guid runId, int index) =>
        new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"wb-kill|{runId:N}|{index}")).AsSpan(0, 16));
}
