// Stand-in for the maker's libraries: Rendario.Common.Quantities
namespace Rendario.Common.Quantities
{
    public struct Length { }
    public struct Angle { }
    public class Time { }
    public class Quantity { }
    public enum AngleUnit { }
}
