/*
 * Merges failures from the seed validator and the palette validator into a deduplicated list
 * ordered by enum value. Any seed-validation failure becomes a single InvalidSchema code.
 */
using System.Text.Json;
using ProgressBoard.Core.Identity;
namespace ProgressBoard.Domain.Master;

public sealed class PmMasterSeedV2Validator
{
    public IReadOnlyList<PmMasterColorFailureCode> Validate(PmMasterSeedSetV2 seed, TenantId tenantId)
    {
        var failures = new HashSet<PmMasterColorFailureCode>();
        if (!new PmMasterSeedValidator().Validate(seed).IsValid) failures.Add(PmMasterColorFailureCode.InvalidSchema);
        failures.UnionWith(new PmColorPaletteValidator().Validate(seed.Palette, tenantId));
        return failures.OrderBy(x => x).ToArray();
    }
}
