using System;
using Android.Webkit;

namespace Plugin.HybridWebView.Droid
{
    /// <summary>
    /// Hands a web view result to a .NET action.
    /// </summary>
    public class ValueCallback : Java.Lang.Object, IValueCallback
    {
        private readonly Action<Java.Lang.Object> _action;

        public ValueCallback(Action<Java.Lang.Object> action)
        {
            _action = action;
        }

        public void OnReceiveValue(Java.Lang.Object value) => _action(value);
    }
}
