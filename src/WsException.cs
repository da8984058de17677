/*
 * Exception subclass carrying only a message, passed to the base Exception.
 */
using System;

namespace PrioritizeTypeDependency
{
    public class WsException : Exception
    {
        public WsException(String message) : base(message) {}
    }
}
