// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services.DialogService
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);
    }
}
