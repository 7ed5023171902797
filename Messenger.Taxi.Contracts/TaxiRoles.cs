namespace Messenger.Taxi.Contracts;

/// <summary>
/// Роли сервиса такси — имена фиксированы здесь, чтобы и сервер, и клиент
/// ссылались на один и тот же текст: опечатка в одном из мест значила бы
/// тихий отказ в доступе, не ошибку сборки.
///
/// По привилегиям роли вложены: super-admin ⊇ admin ⊇ dispatcher.
/// </summary>
public static class TaxiRoles
{
    /// <summary>
    /// The comma-joined role sets below are built from these names, so a name containing a comma
    /// would split into two roles there.
    /// </summary>
    public const string SuperAdmin = "taxi-super-admin";
    public const string Admin = "taxi-admin";
    /// <summary>
    /// A new portal role must be added to both PortalAccessRoles and PortalAccess.
    /// </summary>
    public const string Dispatcher = "taxi-dispatcher";

    /// <summary>Вход в автономный портал такси — общая для всех его пользователей.</summary>
    public const string PortalAccessRoles = $"{SuperAdmin},{Admin},{Dispatcher}";

    /// <summary>Управление сотрудниками — выше диспетчерской.</summary>
    public const string ManagementRoles = $"{SuperAdmin},{Admin}";

    /// <summary>Те же роли массивом — для сравнения в коде.</summary>
    public static readonly string[] PortalAccess = { SuperAdmin, Admin, Dispatcher };
}
