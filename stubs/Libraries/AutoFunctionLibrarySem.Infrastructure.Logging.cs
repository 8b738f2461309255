// Stand-in for the maker's libraries: AutoFunctionLibrarySem.Infrastructure.Logging
namespace AutoFunctionLibrarySem.Infrastructure.Logging
{
    public class LoggerEventArgs { }
    public class Logger { }
    public enum Severity { }
}
