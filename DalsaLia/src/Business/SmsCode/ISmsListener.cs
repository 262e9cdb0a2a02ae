/*
 * Starts SMS listening; SmsListener resolves the platform implementation through
 * DependencyService.
 */
namespace DalsaLia.Business.SmsCode
{
    public interface ISmsListener
    {
        void StartListening();
    }
}
