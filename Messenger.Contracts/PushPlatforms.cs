namespace Messenger.Contracts;

/// <summary>
/// Значения `platform`, которые клиент присылает при регистрации устройства для пушей.
/// </summary>
public static class PushPlatforms
{
    /// <summary>
    /// Every FCM-token platform, including plain "fcm", must be listed in both Allowed and
    /// Firebase, or its devices will be rejected or not delivered through Firebase.
    /// </summary>
    public const string LegacyFcm = "fcm";
    public const string AndroidFcm = "android-fcm";
    public const string WebFcm = "web-fcm";
    public const string WebFcmIos = "web-fcm-ios";
    /// <summary>
    /// Apns and WebPush are accepted at registration but left out of Firebase.
    /// </summary>
    public const string Apns = "apns";
    public const string WebPush = "webpush";

    /// <summary>Все значения, которые клиент может прислать.</summary>
    public static readonly string[] Allowed =
    [
        LegacyFcm, AndroidFcm, WebFcm, WebFcmIos, Apns, WebPush
    ];

    /// <summary>Платформы с FCM-токеном, которые доставляются через Firebase.</summary>
    public static readonly string[] Firebase =
    [
        LegacyFcm, AndroidFcm, WebFcm, WebFcmIos
    ];
}
