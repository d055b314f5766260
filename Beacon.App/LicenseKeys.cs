#pragma warning disable S1075

namespace Beacon.App;

internal static class LicenseKeys
{
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAquO9hjUuAKe3Zzh9Lmi4
        Ticz6p6A2953bIIyXO0o0cQkKyjVGz/Xj2dhZFOkf0WOoE00MuqiPPt4CAAotw6n
        QaAIOiN3q/W8jYnkRu4vIdEKYvzPLUjxvONb1Kp77J/tgReg9UGOHLh5a0xno4mT
        yijo1AnWZ+wOw3I9e5rPI734YrAPk2m/7lBT6th9SJC53YSOIEXQmnkOLG4ED7qB
        n5MzoY2dKpMcit+OnJXhmm4MK72FsBkF8MJ+LVgS38o7XcJw2xUfCgj6nNQMHUkz
        Au3xsyS+WALdGwiSJYZ46a0m7uHkHrzayg5IbCnbjgNZAJyV/SxSzvj9neUuGDIU
        fDa+cMK2CjHU75LYp0VoSK/fu1jG+kfXnMnjntSgurHTXbt5V8q6X/4z8Q1RowAS
        N3nDCMR9vUW0yGL9vBMtzuh0Eh49X94V3Ir1F/ibOGwymYgcCNVQuVBLpMJjJaEs
        j5i8xn2npBEsaUAMoSsFQGz7ydB4/EdXpnDkn3fhxfnXAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    // Enables local/no-license development runs.
    public const bool AllowDevelopmentBypass = true;

    public static bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif
}
