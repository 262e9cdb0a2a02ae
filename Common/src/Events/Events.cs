/*
 * Event names whose ToString text is used as the MessagingCenter message key.
 */
namespace Common.Events
{
    public enum Events
    {
        SmsCodeReceived,
        AppLinkRequestReceived,
        AndroidFileToUploadChoosed
    }
}
