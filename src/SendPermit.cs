using System.Security.Cryptography;
using System.Text;

namespace Bratetor;

/// <summary>
/// Signs the automatic-sending permit that WriteMacroConfig hands to the sending helper; the helper
/// checks it with the same two members, so a permit only holds on the machine that wrote it.
/// </summary>
public static class SendPermit
{
    public static string MachineId { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..16];

    /// <summary>
    /// Covers both times in the UTC yyyyMMddHHmmss form the helper config holds.
    /// </summary>
    public static string Sign(DateTimeOffset expiresAt, DateTimeOffset issuedAt) => Convert.ToHexString(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(MachineId),
            Encoding.UTF8.GetBytes($"{expiresAt.UtcDateTime:yyyyMMddHHmmss}|{issuedAt.UtcDateTime:yyyyMMddHHmmss}")));
}
