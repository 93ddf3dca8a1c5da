/*
 * Jabber authentication-method and presence enums; a default JabberStatus is jsOffline, value
 * zero.
 */
namespace Synoren.IM {
namespace Jabber {
public enum JabberAuthMethod {jamPlain,
jamMD5,
jamNTLM,
jamXGoogleToken
}
public enum JabberStatus {jsOffline,
jsAway,
jsOnline,
jsCustom,
jsInvisible
}
}//namespace: Jabber
}//namespace: Synoren.IM
