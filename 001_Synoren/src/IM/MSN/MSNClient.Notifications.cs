/*
 * Handles notification-server messages for the MSN client and keeps the client's shared state
 * current. XML presence notifications update the user's own status, name, personal message and
 * endpoint list, or a buddy's entry. Presence, status-change and offline commands update buddies
 * in BuddyList. A challenge is answered by building a command with the next transactionId and
 * sending it on the socket. Changes are reported through the Raise* events, and failures through
 * FireOnError.
 */
using System;
using System.Xml;
using System.Text;
using Synoren.IMLicense;

namespace Synoren.IM.MSN{
public partial class MSNClient:IMBase {

/// <summary>
/// Decodes the body as UTF-8, splits it into lines, takes the sender from a "From:" header and
/// parses the last line as XML. Parameters[0] then selects between the PUT (update) and DEL
/// (remove) paths.
/// </summary>
private void ProcessNotification (NSMessage message){
if(message.InnerBody == null) return;
string body = System.Text.Encoding.UTF8.GetString(message.InnerBody, 0, message.InnerBody.Length);
string[] lines = Synoren.IM.Global.SplitString(body, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("cdoemcff", 1798065701)), true);
string fromAddress = Synoren.IM.Global.getValueInStringList(lines, "From: 1:");
// An empty result means the prefix was not found, so the next prefix is tried in the order 1, 13,
// 32. If none matches, fromAddress stays "".
if(fromAddress == "") fromAddress = Synoren.IM.Global.getValueInStringList(lines, "From: 13:");
if(fromAddress == "") fromAddress = Synoren.IM.Global.getValueInStringList(lines, "From: 32:");
// At least one parameter is required because the command is read from Parameters[0] further down.
if(message.Parameters.Count < 1) return;
System.Xml.XmlDocument document = new System.Xml.XmlDocument();
// The XML payload is taken to be the final line. If the body ends with the separator, that line
// may be empty, LoadXml fails and the error path runs.
string xml = lines[lines.Length - 1];
// Turns the truncated closing "</sep></userP" into "</sep></user>" so the document can load. An
// occurrence at index 0 is left as is.
if(xml.IndexOf("</sep></userP") > 0) xml = xml.Replace("</sep></userP", "</sep></user>");
// A parse failure is reported through FireOnError and ends processing, since the document then
// has no root.
try{ document.LoadXml(xml);
}catch{ FireOnError(this, xml); return;
}
string command = (string) message.Parameters[0];
if(command == "PUT") {
// A PUT about the signed-in account changes only the client's own fields and the MPOP list, then
// returns without touching BuddyList.
if(fromAddress == Account) {
if(document.ChildNodes.Count < 1) return;
foreach(XmlNode node in document.ChildNodes[0].ChildNodes) {
// Each "s" element is expected to carry the looked-up attribute, because Value is read directly
// from the indexer result.
if(node.Name == "s" && node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("kgjl", 806074620))].Value == "IM") {
XmlNode statusNode = node.SelectSingleNode("Status");
if(statusNode != null) {
currentStatus = StringtoMSNStatus(statusNode.InnerText);
RaiseStatusChanged(this, new System.EventArgs());
}
}
if(node.Name == "s" && node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("idpo", 555871946))].Value == "PE") {
XmlNode nameNode = node.SelectSingleNode("FriendlyName");
if(nameNode != null) {
// The friendly name is XML-decoded, then converted from UTF-8 and stored in authToken, and the
// nickname event follows.
authToken = Global.Utf8ToUnicode(Global.XmlDecode(nameNode.InnerText));
RaiseNicknameChanged(this, new System.EventArgs());
}
XmlNode messageNode = node.SelectSingleNode("PSM");
if(messageNode != null) {
personalMessage = Global.Utf8ToUnicode(Global.XmlDecode(messageNode.InnerText));
RaisePersonalMessageChanged(this, new System.EventArgs());
}
}
// Endpoints are keyed by epid. The first sighting creates an MSNMPOP, and later PUTs for the same
// epid update that same object.
if(node.Name == "sep" && node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("bemm", 806669267))].Value == "PD" && node.Attributes["epid"].Value != "") {
MSNMPOP mpop = null;
if(!MPOPList.ContainsKey(node.Attributes["epid"].Value)) {
mpop = new MSNMPOP();
mpop.MachineId = node.Attributes["epid"].Value;
MPOPList.Add(mpop.MachineId, mpop);
} else {
mpop = (MSNMPOP) MPOPList[node.Attributes["epid"].Value];
}
XmlNode clientTypeNode = node.SelectSingleNode("ClientType");
if(clientTypeNode != null) mpop.ClientType = clientTypeNode.InnerText;
XmlNode machineNameNode = node.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("cnclkpjlfnamfohmooomdofn", 309572237)));
// The machine name is URL-decoded as UTF-8 before it is stored.
if(machineNameNode != null) mpop.MachineName = Global.UrlDecode(machineNameNode.InnerText, System.Text.Encoding.UTF8);
XmlNode mpopStatusNode = node.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("imgcgoncanedaoldomce", 2020812405)));
if(mpopStatusNode != null) mpop.Status = StringtoMSNStatus(mpopStatusNode.InnerText);
// Raised once per matching sep element, even when none of its child values were present.
RaiseMpop(this, new System.EventArgs());
}
}
return;
}
// Notifications from addresses that are not in BuddyList are ignored, and this includes an empty
// fromAddress that is not a key.
if(!BuddyList.ContainsKey(fromAddress)) return;
MSNBuddy buddy = (MSNBuddy) BuddyList[fromAddress];
foreach(XmlNode node in document.ChildNodes[0].ChildNodes) {
if(node.Name == "s" && node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("cjfb", 1093801252))].Value == "IM") {
XmlNode statusNode = node.SelectSingleNode("Status");
if(statusNode != null) buddy.Status = StringtoMSNStatus(statusNode.InnerText);
}
if(node.Name == "s" && node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("agid", 1816410098))].Value == "PE") {
XmlNode nameNode = node.SelectSingleNode("FriendlyName");
if(nameNode != null) buddy.Nickname = Global.Utf8ToUnicode(Global.XmlDecode(nameNode.InnerText));
XmlNode messageNode = node.SelectSingleNode("PSM");
if(messageNode != null) buddy.PersonalMessage = Global.Utf8ToUnicode(Global.XmlDecode(messageNode.InnerText));
}
// Machines works as a set of endpoint ids, with the epid used as both key and value. Repeated
// epids are skipped.
if(node.Name == "sep" && node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("polb", 1603869569))].Value == "IM" && node.Attributes["epid"].Value != "") {
if(!buddy.Machines.ContainsKey(node.Attributes["epid"].Value))
buddy.Machines.Add(node.Attributes["epid"].Value, node.Attributes["epid"].Value);
}
}
// Raised once per PUT after every child element is processed, whether or not any field changed.
RaiseBuddyStatusChanged(this, fromAddress);
}
else if(command == "DEL") {
// These flags delay the MPOP event and the logout until the loop ends. RaiseMpop then fires at
// most once, and Logout runs last.
bool ownEndpointRemoved = false;
bool mpopRemoved = false;
foreach(XmlNode node in document.ChildNodes[0].ChildNodes) {
if(node.Name != "sep") continue;
if(node.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("nnkl", 1222097519))].Value != "IM") continue;
if(node.Attributes["epid"].Value == "") continue;
if(node.Attributes["epid"].Value == endpointId) ownEndpointRemoved = true;
// An epid found in the client's own MPOP list is removed there, and continue skips the buddy
// handling for it.
if(MPOPList.ContainsKey(node.Attributes["epid"].Value)) {
MPOPList.Remove(node.Attributes["epid"].Value);
mpopRemoved = true;
continue;
}
if(!BuddyList.ContainsKey(fromAddress)) continue;
MSNBuddy buddy = (MSNBuddy) BuddyList[fromAddress];
if(buddy.Machines.ContainsKey(node.Attributes["epid"].Value)) buddy.Machines.Remove(node.Attributes["epid"].Value);
// This check also runs when the epid was not in Machines. A buddy whose Machines is already empty
// is therefore set offline again by any matching DEL.
if(buddy.Machines.Count == 0) {
buddy.Status = MSNStatus.msnAppearOffline;
RaiseBuddyStatusChanged(this, fromAddress);
}
}
if(mpopRemoved) RaiseMpop(this, new System.EventArgs());
// When this client's own endpointId is removed, the session ends after the MPOP event has been
// raised.
if(ownEndpointRemoved) Logout();
}
}

/// <summary>
/// Looks for a fixed marker in the UTF-8 body. Only when the marker is found is a fixed text
/// reported through FireOnError; otherwise nothing happens.
/// </summary>
private void HandleErrorMessage (NSMessage message){ 
string body = System.Text.Encoding.UTF8.GetString(message.InnerBody, 0, message.InnerBody.Length);
if(body.IndexOf(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("apcgppjgfabhiphhgpohaagipnmiapdjhpkjbpbkdpikappkfogllnnlplemjnlmkncndnjnlnaojkhojnoobmfpammpnldajlkahlbbdlib", 2098750109))) >= 0)
FireOnError(this, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("lcppkdgaaenaddebbdlbldcckbjclcadcdhdmcodocfelcmeacdfgbkfkpagebigfbpgoaghgbnheodieblimpbjlpijippjepgkcpnkooelbmllekcmfpjmgoanaohnkoonknfocjmonndpbnkpombakmiadipahngbolnbdmeclmlcehcdemjdnlaeilhenkoefgffpkmfikdgkkkgokbhkkihijphdkgineniojejgjljeeckfjjkajalejhlidoljifmbimmpcdnphknogboehiohgpoacgpmgnpageanflaagcbkfjbmfacafhciaoccffdhemdcfdepekekdbfndifidpfapfgocngbdehiclhnccipcjimopi", 1321008856)));
}

/// <summary>
/// Parameters layout: [0] status, [1] prefixed address, [2] name and, when present, [4] an object
/// string.
/// </summary>
private void HandlePresenceUpdate (NSMessage message){ 
string email = RemoveHeaderPrefix(((string) message.Parameters[1]));
if(email == Account) {
// The nickname event is raised only when the converted name differs from the stored one.
string nickname = Global.Utf8ToUnicode(((string) message.Parameters[2])).Replace(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("kcdgedkgpcbh", 1768710917)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("info", 568255928)));
if(nickname != authToken) {
authToken = nickname;
RaiseNicknameChanged(this, new System.EventArgs());
}
}
if(!BuddyList.ContainsKey(email)) return;
MSNBuddy buddy = (MSNBuddy) BuddyList[email];
// The buddy's name is URL-decoded, while the user's own name above is only converted from UTF-8.
buddy.Nickname = Global.UrlDecode(((string) message.Parameters[2]), System.Text.Encoding.UTF8);
buddy.Status = StringtoMSNStatus(((string) message.Parameters[0]));
RaiseBuddyStatusChanged(this, buddy.Email);
// With fewer than five parameters there is no object string, and the status and name updates stay
// as applied.
if(message.Parameters.Count < 5) return;
// The keyed value is read from the old and new object strings. For example, "" before and "abc"
// after counts as a change and triggers the avatar notification when ShowBuddyAvatar is set.
string oldValue = Global.GetValueByKey(buddy.MSNObjectStr, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ilkdkkbeakienipenjgfdjnffheg", 409811557)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("opip", 1054734556)));
buddy.MSNObjectStr = Global.UrlDecode(((string) message.Parameters[4]), System.Text.Encoding.UTF8);
string newValue = Global.GetValueByKey(buddy.MSNObjectStr, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("eocmgnjmmmanjlhnjmonplfobkmo", 1985790609)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("objl", 2055321852)));
if(ShowBuddyAvatar && oldValue != newValue) NotifyAvatarChanged(buddy.Email);
}

/// <summary>
/// Same flow as HandlePresenceUpdate, but the name is at [3], the object string at [5], and [4]
/// must contain a marker.
/// </summary>
private void HandleBuddyStatusChange (NSMessage message){ 
string email = RemoveHeaderPrefix(((string) message.Parameters[1]));
if(!BuddyList.ContainsKey(email)) return;
MSNBuddy buddy = (MSNBuddy) BuddyList[email];
buddy.Nickname = Global.UrlDecode(((string) message.Parameters[3]), System.Text.Encoding.UTF8);
buddy.Status = StringtoMSNStatus(((string) message.Parameters[0]));
RaiseBuddyStatusChanged(this, buddy.Email);
if(message.Parameters.Count < 6) return;
if(((string) message.Parameters[4]).IndexOf(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("aadi", 481329862))) < 0) return;
System.Convert.ToInt64(Global.GetValueByKey(((string) message.Parameters[4]), "", string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("hjnl", 589479261))));
string oldValue = Global.GetValueByKey(buddy.MSNObjectStr, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jkgjljnjbjekohlkoicleijlggam", 538416726)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ciaj", 568627296)));
buddy.MSNObjectStr = Global.UrlDecode(((string) message.Parameters[5]), System.Text.Encoding.UTF8);
if(ShowBuddyAvatar && oldValue != Global.GetValueByKey(buddy.MSNObjectStr, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("imdpklkpalbanjiankpadkgbfinb", 1136391029)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ihpi", 1461620566))))
NotifyAvatarChanged(buddy.Email);
}

/// <summary>
/// Always throws, so callers have to expect an exception from every call.
/// </summary>
public void SendFile (string buddy,string filename){ 
throw new System.Exception("The feature is forbidden before you order.");
 }

private void NotifyAvatarChanged (string email){ 
 }

/// <summary>
/// The address comes from Parameters[0]. Only Status changes here, and the buddy's Machines is left
/// as it is.
/// </summary>
private void HandleBuddyOffline (NSMessage message){ 
string email = RemoveHeaderPrefix(((string) message.Parameters[0]));
if(!BuddyList.ContainsKey(email)) return;
MSNBuddy buddy = (MSNBuddy) BuddyList[email];
buddy.Status = MSNStatus.msnAppearOffline;
RaiseBuddyStatusChanged(this, buddy.Email);
}

/// <summary>
/// Computes the response from two fixed strings and the challenge in Parameters[1], then sends a
/// four-part command. The post-increment sends the current transactionId: if it is 7, the command
/// carries 7 and the field becomes 8.
/// </summary>
private void HandleChallenge (NSMessage message){ 
string response = MSNP15.CreateChallengeResponse(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("dknidkejikljjkckbjjkmgalmhhloiolkjfmbimmbhdnphknihbonfioaipofigp", 1817677146)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("polnoocoiojoknapdmhpbmopolfadmmaomdbhnkblmbcdnicolpcmjgdgkndkkee", 586013599)), ((string) message.Parameters[1]));
object[] parts = new object[4];
parts[0] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("clloalcpeljpihaa", 1054993249));
parts[1] = transactionId++;
parts[2] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("dinlalempklmjkcnljjneiaocihophooeifppimpijdamikaejbbphibnfpbhggclgncafedagldmfceedjeocaf", 58113379));
parts[3] = response;
// The parts are joined with no separator, so any spacing or line ending must already be inside the
// fixed parts.
string commandText = string.Concat(parts);
socket.Send(commandText);
} }
}
