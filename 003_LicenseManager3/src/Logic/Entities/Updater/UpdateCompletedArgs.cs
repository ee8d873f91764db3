/*
 * Carries no data; raising it only signals that updating finished.
 */
namespace LicenseManager3.Logic.Entities.Updater;

public class UpdateCompletedArgs : EventArgs
{
    public UpdateCompletedArgs()
    {
    }
}
