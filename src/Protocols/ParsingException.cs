/*
 * An exception type that carries only a caller-supplied reason message.
 */
using System;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class ParsingException : Exception
    {
        public ParsingException(string reason) : base(reason) { }
    }
}
