/*
 * Declares platform hooks for closing the app, showing long or short alerts, and reading version
 * text.
 */
using System;

namespace GalvoBex
{
    public interface ICloseApp
    {
        void Close();
    }

    public interface IMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }

    public interface IVersionInfo
    {
        string Version { get; }
    }
}
