/*
 * Carries the asset ID for a query whose result is that asset's consist membership, or null.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Consist;

public sealed class GetAssetConsistMembershipQuery : IQuery<AssetConsistMembershipDto?>
{
    public GetAssetConsistMembershipQuery(Guid assetId)
    {
        AssetId = assetId;
    }

    public Guid AssetId { get; }
}
