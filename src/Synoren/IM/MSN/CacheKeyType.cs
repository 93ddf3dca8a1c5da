namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Serializers that write enums as numbers store these as 0 and 1, so keep the order.
/// </summary>
[System.Serializable]
public enum CacheKeyType {OmegaContactServiceCacheKey,
StorageServiceCacheKey
}
}//namespace: MSN
}//namespace: Synoren.IM
