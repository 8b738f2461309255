// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public class MessageDialog { }
}
