/*
 * Wraps another exception, reusing its message and keeping it as the inner exception.
 */
using System;

namespace Common.Util
{
    public class RuntimeException : Exception
    {
        public RuntimeException( Exception cause ) : base( cause.Message, cause )
        {
        }
    }
}
