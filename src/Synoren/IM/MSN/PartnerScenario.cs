/*
 * Values are positions from zero, None 0 through RoamingIdentityChanged 19; inserting shifts later
 * numbers.
 */
namespace Synoren.IM {
namespace MSN {
public enum PartnerScenario {None,
Initial,
Timer,
BlockUnblock,
GroupSave,
GeneralDialogApply,
ContactSave,
ContactMsgrAPI,
MessengerPendingList,
PrivacyApply,
NewCircleDuringPull,
CircleInvite,
CircleIdAlert,
CircleStatus,
CircleSave,
CircleLeave,
JoinedCircleDuringPush,
ABChangeNotifyAlert,
RoamingSeed,
RoamingIdentityChanged
}
}//namespace: MSN
}//namespace: Synoren.IM
