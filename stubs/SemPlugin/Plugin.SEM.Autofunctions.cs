// Stand-in for the host SEM plug-in: Plugin.SEM.Autofunctions
namespace Plugin.SEM.Autofunctions
{
    public class AutofunctionsFactory { }
    public class PositionAlignmentHelper { }
    public class PositionAlignmentSettings { }
}
