namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0 and the default; Music, Games and Office are 1 to 3.
/// </summary>
public enum MediaType {None,
Music,
Games,
Office
}
}//namespace: MSN
}//namespace: Synoren.IM
