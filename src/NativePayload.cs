/// <summary>
/// Version and expected lowercase SHA-256 hex of the embedded native executable.
/// </summary>
internal static class NativePayload {
    public const string Version = "0.5.0";
    public const string Sha256 = "1edd4da480f09c7bfa751c4cf9e94a51d476ebb259c58b4d5530ce7124a06d45";
}
