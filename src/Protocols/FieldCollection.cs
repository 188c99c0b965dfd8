/*
 * A SyncList of FieldBase items that adds no members of its own.
 */
using DortaVo.Shared;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class FieldCollection : SyncList<FieldBase>
    {
    }
}
