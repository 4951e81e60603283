/*
 * Defines a serializable exception that is raised either without a message or with one supplied by
 * the caller.
 */
using System;

namespace GalvoBex.Business
{
    [Serializable()]
    public class WrongMarketStatusException : Exception
    {
        public WrongMarketStatusException() : base() { }
        public WrongMarketStatusException(string message) : base(message) { }
    }
}
