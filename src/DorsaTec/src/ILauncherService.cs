/*
 * Starts Arma 3 with local mods, optionally taking RHS or CUP from the Workshop.
 */
namespace DorsaTec.src;

public interface ILauncherService
{
    void LaunchArma(string armaPath, string localModsPath, bool useWorkshopRhs, bool useWorkshopCup, string additionalArguments);
}
