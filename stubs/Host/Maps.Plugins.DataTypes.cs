// Stand-in for the host application (Maps / Perseus): Maps.Plugins.DataTypes
using System;

namespace Maps.Plugins.DataTypes
{
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        ReadTransfer = 1 << 0,
        ReadProcess = 1 << 1,
        WriteData = 1 << 2,
        Context = 1 << 3,
        Rename = 1 << 4,
        Delete = 1 << 5,
        DuplicateWithMea = 1 << 6
    }

    public static class LayerPermissionExtensions
    {
        public static LayerPermission SetFlag(this LayerPermission permissions, LayerPermission flags)
        {
            return permissions | flags;
        }

        public static LayerPermission UnsetFlag(this LayerPermission permissions, LayerPermission flags)
        {
            return permissions & ~flags;
        }
    }
}
