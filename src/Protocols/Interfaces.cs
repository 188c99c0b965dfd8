/*
 * Declares shared enums, delegate signatures and two small interfaces for the protocol layer. The
 * serialization options are bit values meant to be combined; the other enums are single choices.
 */
using DortaVo.Shared;
using DortaVo.TrafficShared;
using DortaVo.Traffic.Middleware;

namespace DortaVo.Traffic.Middleware.Protocols
{
    /// <summary>
    /// kNoMultiValues is zero, so it is the empty combination, and a bitwise AND test against it
    /// always gives zero.
    /// </summary>
    public enum eSerializationOptions
    {
        kNoMultiValues = 0,
        kIncludeMultiValues = 0x1,
        kIncludeEncapsulationContainerRefs = 0x2,
        kExcludeIds = 0x4
    }

    public enum eEncapsulationChangeType
    {
        kChangeValue,
        kInserted,
        kRemoved,
        kReplaced,
        kReset
    }

    public enum ePreferredUserInputTypes
    {
        kSingleValue,
        kArray,
        kCounter
    }

    public delegate void EncapsulationChangedHandler(object sender, EncapsulationChangedArg arg);
    public delegate bool ForeachFieldHandler(FieldBase i_obj);

    public interface IFrameType
    {
        int FrameSize { get; }
        DataPattern.ePayloadTypes PayloadType { get; set; }
        string CustomPayload { get; set; }
        bool Repeat { get; set; }
    }

    public interface IFieldContainer
    {
        FieldCollection Fields { get; }
    }
}
