/*
 * Event data naming the application whose update failed and the error message explaining the
 * failure.
 */
namespace LicenseManager3.Logic.Entities.Updater;

public class UpdateFailedArgs : EventArgs
{
    public AppVersion App { get; private set; }
    public string Error { get; private set; }

    public UpdateFailedArgs(AppVersion app, string error)
    {
        this.App = app;
        this.Error = error;
    }
}
