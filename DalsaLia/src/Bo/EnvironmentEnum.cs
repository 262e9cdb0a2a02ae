/*
 * Back-end environments the app can target; stored by name in secure storage.
 */
namespace DalsaLia.Bo
{
    public enum EnvironmentEnum
    {
        Production,
        Test,
        Integration
    }
}
