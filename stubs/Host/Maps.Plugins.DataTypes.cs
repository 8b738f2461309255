// Stand-in for the host application (Maps / Perseus): Maps.Plugins.DataTypes
namespace Maps.Plugins.DataTypes
{
    public enum LayerPermission { }
}
