/*
 * Maps the deployment environment, read from the secure store, to a host name, portal page URLs,
 * allowed origins and an error page file name. Every property goes through CurrentEnvironment,
 * which waits on the store's task on each read. Nothing is cached, so a change in the stored
 * environment shows up on the next property get. Test and Integration get their own values;
 * Production and any other enum value share the same ones.
 */
using DalsaLia.Business;
using DalsaLia.Bo;


namespace DalsaLia.Settings
{
    public class AppSettings : IAppSettings
    {
        /// <summary>
        /// This is the only source of the environment; the class keeps no copy of its own.
        /// </summary>
        private readonly SecureStoreManager _secureStoreManager;

        public AppSettings(SecureStoreManager secureStoreManager)
        {
            _secureStoreManager = secureStoreManager;
        }

        /// <summary>
        /// This blocks on the async lookup through Result and runs again on each property get, so
        /// every call does a store read. A faulted task surfaces here as an AggregateException.
        /// </summary>
        private EnvironmentEnum CurrentEnvironment => _secureStoreManager.GetEnvironment().Result;

        /// <summary>
        /// Returns a bare host name with no scheme or path, unlike the page properties below, which
        /// return full https URLs.
        /// </summary>
        public string Domain
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case EnvironmentEnum.Test:
                        return "test.portal.example";

                    case EnvironmentEnum.Integration:
                        return "integration.portal.example";

                    case EnvironmentEnum.Production:
                        return "www.portal.example";
                    // Enum values the switch does not name fall back to the Production host, so
                    // the live portal is the default.
                    default:
                        return "www.portal.example";
                }
            }
        }


        public string LoginPage
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case EnvironmentEnum.Test:
                        return "https://test.portal.example/private/Prestations.aspx";

                    case EnvironmentEnum.Integration:
                        return "https://integration.portal.example/private/Prestations.aspx";

                    case EnvironmentEnum.Production:
                        return "https://www.portal.example/private/Prestations.aspx";
                    default:
                        return "https://www.portal.example/private/Prestations.aspx";
                }
            }
        }

        /// <summary>
        /// Public landing page; the trailing slash is part of the returned value.
        /// </summary>
        public string HomePage
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case EnvironmentEnum.Test:
                        return "https://test.portal.example/public/";

                    case EnvironmentEnum.Integration:
                        return "https://integration.portal.example/public/";

                    case EnvironmentEnum.Production:
                        return "https://www.portal.example/public/";
                    default:
                        return "https://www.portal.example/public/";
                }
            }
        }

        /// <summary>
        /// Registration form URL, built on the same per-environment host with a fixed path under
        /// /public/.
        /// </summary>
        public string RegistrationPage
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case EnvironmentEnum.Test:
                        return "https://test.portal.example/public/Registration/Private/PrivateRegistration.aspx";

                    case EnvironmentEnum.Integration:
                        return "https://integration.portal.example/public/Registration/Private/PrivateRegistration.aspx";

                    case EnvironmentEnum.Production:
                        return "https://www.portal.example/public/Registration/Private/PrivateRegistration.aspx";
                    default:
                        return "https://www.portal.example/public/Registration/Private/PrivateRegistration.aspx";
                }
            }
        }

        /// <summary>
        /// A new array is created on each get, so a caller can change it without affecting later
        /// reads. Test and Integration pair their portal origin with a sandbox host, while
        /// Production and the default use the live host. Each entry has a scheme and host but no
        /// trailing slash.
        /// </summary>
        public string[] WhiteListedUrls
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case EnvironmentEnum.Test:
                        return new[] {"https://test.portal.example", "https://pay.sandbox.datatrans.com"};

                    case EnvironmentEnum.Integration:
                        return new[] {"https://integration.portal.example", "https://pay.sandbox.datatrans.com"};

                    case EnvironmentEnum.Production:
                        return new[] {"https://www.portal.example", "https://pay.datatrans.com"};
                    default:
                        return new[] {"https://www.portal.example", "https://pay.datatrans.com"};
                }
            }
        }

        /// <summary>
        /// Returns a file name only, with no path. Each non-production environment names its own
        /// file, and the default again matches Production.
        /// </summary>
        public string ErrorPageFileName
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case EnvironmentEnum.Test:
                        return "error-test.html";

                    case EnvironmentEnum.Integration:
                        return "error-integration.html";

                    case EnvironmentEnum.Production:
                        return "error.html";
                    default:
                        return "error.html";
                }
            }
        }
    }
}
