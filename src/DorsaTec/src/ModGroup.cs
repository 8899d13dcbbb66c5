/*
 * Enumerates three mod groups: Cup, Rhs and Core.
 */
namespace DorsaTec.src;

public enum ModGroup
{
    Cup,
    Rhs,
    Core
}
