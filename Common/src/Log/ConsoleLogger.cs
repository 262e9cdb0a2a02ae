/*
 * Writes log entries to the console, one tab-separated line per entry: level, local time, guid,
 * class tag, function tag, then the exception or message.
 */
using System;

namespace Common.Log
{
    public class ConsoleLogger : ILogger
    {
        public void Error(LogClassEnum logClassEnum, LogFunctionEnum logFunctionEnum, Exception e, Guid guid = new Guid())
        {
            // The exception is formatted through its ToString, so type, message and stack trace
            // all land in the last column.
            Console.WriteLine($"ERROR \t {DateTime.Now} \t {guid} \t {logClassEnum} \t {logFunctionEnum} \t {e}");
        }

        /// <summary>
        /// An omitted message leaves the last column empty.
        /// </summary>
        public void Error(LogClassEnum logClassEnum, LogFunctionEnum logFunctionEnum, string message = "",
            Guid guid = new Guid())
        {
            Console.WriteLine($"ERROR \t {DateTime.Now} \t {guid} \t {logClassEnum} \t {logFunctionEnum} \t {message}");
        }

        public void Info(LogClassEnum logClassEnum, LogFunctionEnum logFunctionEnum, string message = "",
            Guid guid = new Guid())
        {
            Console.WriteLine($"INFO \t {DateTime.Now} \t {guid} \t {logClassEnum} \t {logFunctionEnum} \t {message}");
        }
    }
}
