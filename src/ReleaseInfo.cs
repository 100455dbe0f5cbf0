namespace EnchantedArmsPC {
// Release constants for the launcher, its native runtime, and the update channel.
internal static class ReleaseInfo {
 /// <summary>
 /// Shown on the Updates page as the installed version.
 /// </summary>
 internal const string Version="0.5.8";
 internal const string NativeVersion="0.3.7";
 internal const string Channel="preview";
}

}
