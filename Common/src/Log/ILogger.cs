/*
 * A logging contract with two error overloads and one info method. Each entry is tagged by enum
 * values for its source class and function, plus an optional guid.
 */
using System;

namespace Common.Log
{
    public interface ILogger
    {
        void Error(LogClassEnum logClassEnum, LogFunctionEnum logFunctionEnum, Exception e, Guid guid = new Guid());

        void Error(LogClassEnum logClassEnum, LogFunctionEnum logFunctionEnum, string message = "",
            Guid guid = new Guid());

        void Info(LogClassEnum logClassEnum, LogFunctionEnum logFunctionEnum, string message = "",
            Guid guid = new Guid());
    }

    /// <summary>
    /// Closed set of class tags, so logging from another class first needs a member added here.
    /// </summary>
    public enum LogClassEnum
    {
        MainPage,
        SmsBroadcastReceiver,
        MainActivity
    }

    /// <summary>
    /// Function tags; the entry is named after the method or handler that logged it.
    /// </summary>
    public enum LogFunctionEnum
    {
        AddLocalCallbacks,
        OnNavigationStarted,
        OnNavigationCompleted,
        OnBackButtonPressed,
        OnIosBackButtonPressed,
        OnIosShareButtonPressed,
        OnIosForwardButtonPressed,
        OnNavigationResponseHeaders,
        OnReceive,
        OnIosDownloadFile,
        OnNavigationError,
        OnAppLinkRequestReceived,
        OnSmsCodeReceived,
        OnActivityResult
    }
}
