// Stand-in for the maker's libraries: AutoFunctionLibrarySem.Interfaces.Settings
namespace AutoFunctionLibrarySem.Interfaces.Settings
{
    public interface ISettings { }
}
