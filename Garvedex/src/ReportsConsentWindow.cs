namespace Garvedex;

/// <summary>Asks once, after the first start, whether error reports may be sent; Settings → About
/// changes the answer later.</summary>
public sealed class ReportsConsentWindow : Window
{
    public static void AskOnce()
    {
        if (AppSettings.Current.ErrorReportsAsked) return;
        new ReportsConsentWindow().Show();
    }

    ReportsConsentWindow()
    {
        Title = "Garvedex";
        Theme.Dress(this, Theme.Surface);
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };
        var heading = Ui.PageTitle(L.T("Send error reports?", "Отправлять отчёты об ошибках?"));
        heading.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(heading);
        body.Children.Add(new TextBlock
        {
            Text = L.T("The app and Windows versions and what happened before the error; never your captures, texts or file names",
                "Версии приложения и Windows и что происходило перед ошибкой; твоих снимков, текстов и имён файлов там нет"),
            TextWrapping = TextWrapping.Wrap, Foreground = Theme.TextSecondary, Margin = new Thickness(0, 12, 0, 18),
        });
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                Ui.TextButton(L.T("Don't send", "Не отправлять"), () => Answer(false)),
                Ui.TextButton(L.T("Send", "Отправлять"), () => Answer(true), true),
            },
        });
        Content = body;
    }

    void Answer(bool send)
    {
        AppSettings.Current.SendErrorReports = send;
        AppSettings.Current.ErrorReportsAsked = true;
        AppSettings.Save();
        Close();
    }
}
