namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0 and the default; reordering would change the numeric values that are stored.
/// </summary>
public enum DisplayImageChangedType {None,
Restore,
TransmissionCompleted,
UpdateTransmissionRequired
}
}//namespace: MSN
}//namespace: Synoren.IM
