// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services.DialogService
namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService { }
}
