/*
 * Unknown comes first, so it is the value zero and the default.
 */
using DortaVo.Shared;
using DortaVo.Traffic.Middleware;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public enum eEndpointType
    {
        Unknown,
        Source,
        Destination,
    }
}
