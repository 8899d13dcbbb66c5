/*
 * Record of one mod's local folder, optional workshop id, and group.
 */
namespace DorsaTec.src;

public sealed record ModDefinition(string LocalFolder, string? WorkshopId, ModGroup Group);
