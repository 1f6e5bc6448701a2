using Zentanix.Licensing;

namespace Garvedex;

/// <summary>
/// The one licensing service of the app, and what the app says about it. It exists from first
/// use, so a garvedex://activate link that arrives before Start is kept until the saved state is
/// loaded.
/// </summary>
public static class AppLicense
{
    public static LicensingService Service { get; } = new("garvedex",
        Path.Combine(AppPaths.Local, "Licensing"), AppUpdates.Version, L.IsRussian ? "ru" : "en");

    /// <summary>The licence texts of the open-source parts, shipped beside the program.</summary>
    public static string NoticesPath => Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

    public static string KeyDoesNotFit => L.T("This key does not fit Garvedex: check that it was copied whole",
        "Этот ключ не подходит к Garvedex: проверь, что он скопирован целиком");

    // The policy and the key are refreshed this often while the app runs.
    static readonly DispatcherTimer Refresh = new() { Interval = TimeSpan.FromHours(6) };

    /// <summary>Hands the service's notes, messages and link results to the app and starts it, on
    /// the UI thread; messages wait while <paramref name="isBusy"/> says so.</summary>
    public static void Start(Func<bool> isBusy)
    {
        Service.IsBusy = isBusy;
        Service.Note += Log.Info;
        Service.NewMessage += PolicyMessage.Show;
        Service.LinkHandled += result => Toast.Show(result switch
        {
            LinkActivation.Activated => L.T("License activated", "Лицензия активирована"),
            LinkActivation.AlreadyLicensed => L.T("This license is already active", "Эта лицензия уже активна"),
            _ => L.T("This link holds no key that fits Garvedex", "В этой ссылке нет подходящего ключа"),
        }, result == LinkActivation.Rejected ? KeyDoesNotFit : null,
            result == LinkActivation.Rejected ? ToastKind.Error : ToastKind.Info);
        Service.StartAsync().Forget(true);
        Refresh.Tick += (_, _) => Service.RefreshAndRenewAsync().Forget(true);
        Refresh.Start();
    }

    /// <summary>A day, from Unix milliseconds, as the user's culture writes it.</summary>
    public static string Date(long unixMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime.ToString("d", CultureInfo.CurrentCulture);

    /// <summary>Where the app stands, in a word, and what follows from it.</summary>
    public static (string Verdict, string? Note) Status()
    {
        var access = Service.Access;
        string? until = access.Until is { } u ? Date(u) : null;
        return access.Kind switch
        {
            AccessKind.Licensed => (L.T("Licensed", "Лицензия есть"),
                access.License is { } l ? l.Email + (l.Expires is { } e ? L.T(", until ", ", до ") + e : "") : null),
            AccessKind.Beta => (L.T("Beta", "Бета-версия"), L.T("Everything is free while in beta", "Пока идёт бета, всё бесплатно")),
            AccessKind.EarlyAdopter => (L.T("Early adopter", "Ранний пользователь"),
                L.T("Everything stays yours, thanks for being early", "Всё остаётся твоим — спасибо, что ты с нами с начала")),
            AccessKind.Notice => (L.T("Free for now", "Пока бесплатно"),
                L.T("Garvedex becomes paid on ", "Garvedex станет платным с ") + until),
            AccessKind.Trial => (L.T("Trial", "Пробный период"), L.T("Until ", "До ") + until),
            AccessKind.Expired => (L.T("Trial over", "Пробный период закончился"),
                L.T("Pro features need a license", "Для функций Pro нужна лицензия")),
            _ => (L.T("Free", "Бесплатно"),
                Service.ProFeatures.Count > 0 ? L.T("Pro features need a license", "Для функций Pro нужна лицензия") : null),
        };
    }

    /// <summary>Why the saved key gives no licence.</summary>
    public static string IssueText(LicenseIssue issue) => issue switch
    {
        LicenseIssue.Expired => L.T("The saved key has expired", "Срок сохранённого ключа истёк"),
        LicenseIssue.Revoked => L.T("The saved key was withdrawn", "Сохранённый ключ отозван"),
        LicenseIssue.OtherApp => L.T("The saved key is for another app", "Сохранённый ключ — от другого приложения"),
        LicenseIssue.Unverified => L.T("The saved key no longer checks out", "Сохранённый ключ больше не проходит проверку"),
        _ => "",
    };
}
