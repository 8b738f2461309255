// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public class MessageDialog
    {
        public enum ButtonPreset
        {
            Ok,
            OkCancel,
            YesNo,
            YesNoCancel
        }

        public enum DialogIcon
        {
            None,
            Information,
            Warning,
            Error,
            Question
        }

        public enum Result
        {
            None,
            Ok,
            Cancel,
            Yes,
            No
        }
    }
}
