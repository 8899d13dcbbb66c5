/*
 * Declares how the Workshop content folder is found from an Arma folder.
 */
namespace DorsaTec.src;

public interface IArmaInstallationService
{
    string GetWorkshopPath(string armaPath);
}
