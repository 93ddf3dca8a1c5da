namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Each value equals its member name; string comparison is case-sensitive.
/// </summary>
public static class AddressBookType {public const string Group="Group";
public const string Individual="Individual";
}//class: AddressBookType
}//namespace: MSN
}//namespace: Synoren.IM
