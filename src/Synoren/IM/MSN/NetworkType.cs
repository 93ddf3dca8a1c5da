namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0 and the default; WindowsLive, Yahoo and Mobile are 1 to 3.
/// </summary>
public enum NetworkType {None,
WindowsLive,
Yahoo,
Mobile
}
}//namespace: MSN
}//namespace: Synoren.IM
