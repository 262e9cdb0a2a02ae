/*
 * Forwards StartListening to the ISmsListener registered with DependencyService; does nothing if
 * none is found.
 */
using Xamarin.Forms;

namespace DalsaLia.Business.SmsCode
{
    public class SmsListener : ISmsListener
    {
        public SmsListener()
        {
        }

        public void StartListening()
        {
            DependencyService.Get<ISmsListener>()?.StartListening();
        }

    }
}
