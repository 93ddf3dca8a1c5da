/*
 * Groups standalone enums and constant classes for protocol stages, toggles, levels, response and
 * retry settings, permissions, error codes, SIP methods, and MSN property and notification names.
 * None of these types refers to another, but renumbering any member changes what a cast from a
 * stored or received number maps to.
 */
namespace Synoren {
enum ProtocolStage {None=0,
Stage1=1,
Stage2=2,
Stage3=3,
Stage4=4,
Stage5=5
}enum ToggleState {Off=0,
On=1
}enum FlagLevel:uint {None=0u,
Level1=1u,
Level2=2u,
Level3=3u,
Level4=4u
}
}//namespace: Synoren
namespace Synoren.IM {
namespace MSN {
public static class PropertyNames {public const string Space=" ";
public const string Email="Email";
public const string IsMessengerEnabled="IsMessengerEnabled";
public const string Capability="Capability";
public const string Number="Number";
public const string Comment="Comment";
public const string DisplayName="DisplayName";
public const string Annotation="Annotation";
public const string IsMessengerUser="IsMessengerUser";
public const string MessengerMemberInfo="MessengerMemberInfo";
public const string ContactType="ContactType";
public const string ContactEmail="ContactEmail";
public const string ContactPhone="ContactPhone";
public const string GroupName="GroupName";
public const string HasSpace="HasSpace";
}//class: PropertyNames
}//namespace: MSN
}//namespace: Synoren.IM
namespace Synoren {
/// <summary>
/// Lacks the Flags attribute, so a combination such as Flag1 | Flag4 (value 5) formats as "5"
/// rather than as member names, though bitwise tests still work.
/// </summary>
enum ResponseFlags:uint {None=0u,
Flag1=1u,
Flag2=2u,
Flag4=4u,
Flag8=8u,
Flag16=16u,
Flag32=32u,
Flag64=64u,
Flag128=128u,
Flag256=256u
}public enum RetryMode {None=0,
First=1,
Second=2
}static class ProtocolConstants {public const string Guid1="{5D3E02AB-6190-11D3-BBBB-00C04F795683}";
public const string Guid2="{A4268EEC-FEC5-49E5-95C3-F126696BDBF6}";
public const string Guid3="{41D3E74E-04A2-4B37-96F8-08ACDB610874}";
public const string Guid4="{6A13AF9C-5308-4F35-923A-67E8DDA40C2F}";
public const uint Id1=12u;
public const uint Id2=2u;
public const uint Id3=11u;
public const uint Id4=1u;
public const uint Id5=1u;
public const ushort Short1=512;
public const ushort Short2=0;
public const ushort Short3=3584;
public const ushort Short4=0;
public const uint Id6=271u;
}//class: ProtocolConstants
enum Step {Initial=0,
Step1=1,
Step2=2,
Step3=3,
Step4=4,
Step5=5,
Step6=6
}enum Mode {None=0,
First=1,
Second=2
}enum Priority {None=2,
Low=1,
High=0
}[System.Flags()]public enum Permissions {None=0,
Bit0=1,
Bit1=2,
Bit2=4,
Bit3=8,
Bit4=16
}public enum ErrorCode {None=0,
Error200=200,
Error201=201,
Error204=204,
Error205=205,
Error206=206,
Error207=207,
Error208=208,
Error209=209,
Error210=210,
Error213=213,
Error215=215,
Error216=216,
Error217=217,
Error218=218,
Error219=219,
Error223=223,
Error224=224,
Error225=225,
Error227=227,
Error228=228,
Error229=229,
Error230=230,
Error240=240,
Error241=241,
Error280=280,
Error281=281,
Error282=282,
Error300=300,
Error302=302,
Error402=402,
Error403=403,
Error420=420,
Error500=500,
Error501=501,
Error502=502,
Error509=509,
Error510=510,
Error511=511,
Error520=520,
Error540=540,
Error600=600,
Error601=601,
Error602=602,
Error603=603,
Error604=604,
Error605=605,
Error700=700,
Error710=710,
Error711=711,
Error712=712,
Error713=713,
Error714=714,
Error715=715,
Error717=717,
Error731=731,
Error800=800,
Error910=910,
Error911=911,
Error913=913,
Error920=920,
Error923=923,
Error924=924,
Error928=928,
Error931=931,
Error933=933
}static class SipMethods {public const string Invite="INVITE";
public const string Bye="BYE";
public const string Ack="ACK";
}//class: SipMethods
public enum Category {None=0,
First=1,
Second=2,
Third=3,
Fourth=4,
Fifth=5
}static class LimitSettings {public const int First=1;
public const int Second=7;
public const int Third=3;
}
}//namespace: Synoren
namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Only 0, 2, 3 and 5 are named; 1 and 4 have no member.
/// </summary>
public enum MsnObjectType {None=0,
Two=2,
Three=3,
Five=5
}
}//namespace: MSN
}//namespace: Synoren.IM
namespace Synoren {
public enum Availability {Unavailable=0,
Available=1
}public enum Visibility {None=0,
Visible=1,
Hidden=2
}public enum Outcome {Pending=0,
Succeeded=1,
Failed=2
}enum ExtendedFlags:uint {None=0u,
Flag1=1u,
Flag2=2u,
Flag4=4u,
Flag8=8u
}public static class NotificationNames {public const string Messenger="Messenger";
public const string Invitation="Invitation";
public const string SocialNetwork="SocialNetwork";
public const string Profile="Profile";
public const string Folder="Folder";
public const string Event="Event";
public const string OfficeLiveWebNotification="OfficeLiveWebNotification";
public const string CommunityQuestionAnswer="CommunityQuestionAnswer";
}//class: NotificationNames
public enum Scope:byte {None=0,
First=1,
Second=2
}static class RetryLimits {public const int First=3;
public const int Second=5;
}
public enum Tier {None=0,
First=1,
Second=2
}public enum Direction {None=0,
Inbound=1,
Outbound=2
}[System.Flags()]public enum Options:byte {None=0,
Option1=1,
Option2=2,
Option4=4,
Option5=5,
Option6=6,
Option7=7
}}//namespace: Synoren
