/*
 * Wraps Xamarin.Forms MessagingCenter so that messages are keyed by the name of an Events value. A
 * subscriber receives a message only when both the enum name and the argument type T match.
 */
using System;
using Xamarin.Forms;

namespace Common.Events
{
    public static class EventManager
    {
        private static readonly object reference = new object();

        public static void Subscribe<T>(this object subscriber, Events eventSubscribed, Action<T> callBack)
        {
            MessagingCenter.Subscribe<object, T>(subscriber, eventSubscribed.ToString(), (_, args) => callBack(args));
        }

        public static void Send<T>(Events eventSent, T argument)
        {
            // Every message is sent from one shared object, which the subscription's object sender
            // type always accepts.
            MessagingCenter.Send(reference, eventSent.ToString(), argument);
        }
    }
}
