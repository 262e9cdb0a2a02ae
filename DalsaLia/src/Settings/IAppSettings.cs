/*
 * Read-only app settings: domain, page addresses, URL list and local error page file name.
 */
namespace DalsaLia.Settings
{
    public interface IAppSettings
    {
        string Domain { get; }

        string LoginPage { get; }

        string HomePage { get; }

        string RegistrationPage { get; }

        string[] WhiteListedUrls { get; }

        string ErrorPageFileName { get; }
    }
}
