/*
 * Defines a disposable logger contract with one method per LogLevel and a general Write that takes
 * the level. Each method takes a category, a message and optional string properties, and every one
 * except Info also accepts an optional exception. Each returns a string.
 */
using System;
using System.Collections.Generic;
using MileTo.Wpf.Controls;

namespace MileTo.Wpf.Infrastructure.Diagnostics;

public interface IAppLogger : IDisposable
{
    string Info(string category, string message, IReadOnlyDictionary<string, string>? properties = null);
    string Warning(string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null);
    string Error(string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null);
    string Critical(string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null);
    string Write(LogLevel level, string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null);
}

public enum LogLevel
{
    Info,
    Warning,
    Error,
    Critical
}
