namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Mobile is 0 and so the default; there is no None member.
/// </summary>
public enum NotificationType {Mobile,
Calendar,
Alert
}
}//namespace: MSN
}//namespace: Synoren.IM
