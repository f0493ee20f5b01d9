/// <summary>
/// The version names the install folder; Sha256 is the only hash Extract accepts for the embedded
/// app.
/// </summary>
internal static class NativePayload {
    public const string Version = "0.5.0";
    public const string Sha256 = "2b812d9a27245dcd49cd869b5d33aa9674220ad682236ea894d515e31edf423b";
}
