/*
 * Fetches the account's membership lists from a SOAP address book service and turns them into
 * presence subscriptions sent over the client's socket. SendFindMembership posts a FindMembership
 * request, then walks every returned scenario and member. Along the way it updates the Blocked
 * flag on known BuddyList entries, fills pendingBuddies or asks the add-you handler, and collects
 * handles into a local table with a per-handle tag. It then records the service's last-change
 * stamp in lastChange and sends one fixed list message for the account itself. Finally it sends
 * the collected handles in batches, each batch numbered from the shared transactionId counter.
 */
using System;
using System.Collections;
using Synoren.net;
using System.Xml;

namespace Synoren.IM.MSN {
    #region Class: MSNClient

    public partial class MSNClient : IMBase {
        /// <summary>
        /// An empty MSNAdressbookLastchange asks for the full membership set and files new members
        /// as pending. Any other value asks only for changes since that stamp and offers new
        /// members to the add-you handler at once. A null argument takes the delta branch, and the
        /// concatenation then leaves lastChange empty.
        /// </summary>
        private void SendFindMembership(string MSNAdressbookLastchange) {
            string data;
            bool handled;
            int i;
            string[] addy;
            XmlNode tmpNode, node;
            XmlAttribute attrib;
            XmlNode snode;
            RaiseLog(this, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("cjceckjelkafmkhfjjofekfgckmgejdhgjkhmibiceiimipibigjginjihekihlkciclaijlchamahhmehombcfnkgmnegdolgkojgbpacipnbppkbga", 1105805888)));

            XmlDocument Document;
            XmlNamespaceManager nsMgr;
            XmlNodeList nodes;

            string request;
            // The two envelopes differ in PartnerScenario and in the body. The delta form adds
            // View, deltasOnly and the caller's lastChange value; the initial form asks for
            // expandMembership instead.
            if (MSNAdressbookLastchange == "") {
                request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR-APPLICATION-ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>Initial</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>"
                + this.ticketToken + "</TicketToken></ABAuthHeader></soap:Header>\t<soap:Body xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\t\t<FindMembership xmlns=\"http://www.msn.com/webservices/AddressBook\"><serviceFilter>\t<Types>\t\t<ServiceType>Messenger</ServiceType>\t\t<ServiceType>IMAvailability</ServiceType>\t</Types></serviceFilter><expandMembership>true</expandMembership>\t\t</FindMembership>\t</soap:Body></soap:Envelope>";
            }
            else {
                request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR-APPLICATION-ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>ABChangeNotifyAlert</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>"
                + this.ticketToken + "</TicketToken></ABAuthHeader></soap:Header><soap:Body><FindMembership xmlns=\"http://www.msn.com/webservices/AddressBook\"><serviceFilter><Types><ServiceType>Messenger</ServiceType><ServiceType>IMAvailability</ServiceType></Types></serviceFilter><View>Full</View><deltasOnly>true</deltasOnly><lastChange>" + MSNAdressbookLastchange + "</lastChange></FindMembership></soap:Body></soap:Envelope>";
            }
            // On a null reply the method returns before anything else runs. pendingBuddies keeps
            // its old contents, lastChange is not updated and nothing is written to the socket.
            Document = SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("fienoilnlicoeijoeiapiehpkdophdfaehmapgdbegkbdgbckficecpcgfgdpfndlfeeofleiecfhejfffagbfhgjaogfefhiemhaedinpjipcbjidijddpjcpfkbcnkpbelncllmbcmgcjmhcanhbhnoaonnafoenlofpcphakpnpaalaiappoabagbhpmbaodcpokcjpbdkpidkopdbogeaonegkefgnlffocgmnjgeoah", 1665782813)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mimafjdbcjkblibccficeepcbegdginddieeaileedcfahjfdhaglghgicogkffhdgmhofdinbkicgbjneijhepjffgkeenkoeelpellpdcmgdjmfdanaehnjpnniafoicmofcdpadkpacbalciaicpaepfbobnblbeceblcfnbdjoidjaaelaheopneeoefjplfopcgapjgapahkphhipohkofiiomimodj", 1424624676)), request);
            // Maps each handle to a short tag string that later selects an attribute value when
            // the handle's list entry is built. Every insert checks ContainsKey first, so a handle
            // seen twice keeps the tag from its first match.
            Hashtable requestedBLs = new Hashtable();
            if (Document == null) {
                return;
            }
            // The list is cleared on each successful reply, but it is refilled only on the initial
            // path. After a delta call it therefore stays empty.
            this.pendingBuddies.Clear();
            nsMgr = new XmlNamespaceManager(Document.NameTable);
            nsMgr.AddNamespace(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("dbinddpnadgoldnolcepgdlpddcappiajcabgchbpbob", 493410258)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jebocfiopepoiegppanpbaeaopkadecbaejbndacbpgcncocadfdicmdfocehbkeacbflbifknofpbggkangeaehcblhbacilajimaajmpgjdpnjcpeknplkglclfmjlfoamcohmnoomnnfniomnfodoblkolnbpinipbnpp", 1845158113)));
            nodes = Document.SelectNodes(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mjgdjjndikeeimlefmcfanjfamaglmhgimogejfholmhlldielkiaibjajijfkpjkkgkmjnkmjelgkllekcmgjjmejanijhn", 1219180141)), nsMgr);
            // Each selected node supplies one role value through roleNode, and that value applies
            // to all members listed under it.
            foreach (XmlNode ScenarioNode in nodes) {
                XmlNode roleNode = ScenarioNode.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("omnnooeolologpcpgojpbpaaoohakloaeofbbombkndcgkkcglbdlmidanpdcmgecmnemmefjklfdmcgnljgdlah", 215473549)), nsMgr);
                XmlNodeList Buddies = ScenarioNode.SelectNodes(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("bjanblhnokonjlfojkmoeldpblkpnhbahkiaekpanjgbjgnbjhecoilcdjcdfijdfiaepihenioegeffffmffhdgchkgnhbhngihihphfhgibenilgejigljbgckncjkndalcfhlhfoljefmjemmdfdn", 106090576)), nsMgr);
                foreach (XmlNode Buddy in Buddies) {
                    string handle;
                    if (Buddy.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ccbmkbimnapmlnfncbnnebeoialokpbp", 522436778))].InnerText == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("npnmccfndbmnibdoibkogpaplaipabppcagacanamaeb", 1898040760))) {
                        data = Buddy.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("beahbghhofohjgfijfmiegdjbgkjncbkhfikefpknegljbnlbcemgelmhdcnmdjnmdao", 274165760)), nsMgr).InnerText;
                        if (data.IndexOf(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jaglpdnlecemiclmmccnjcjnfopnhbhoacoolbfp", 147240393))) >= 0) {
                            if (!requestedBLs.ContainsKey(data))
                                requestedBLs.Add(data, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ieef", 174543887)));
                        }
                        else if (roleNode.InnerText == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("palahdcbedjbedacjdhc", 50989774))) {
                            if (!requestedBLs.ContainsKey(data))
                                requestedBLs.Add(data, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("cmpm", 896257936)));
                        }
                    }

                    if (Buddy.Attributes[string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("gonoonepbnlppjcagnjainabmmhbolob", 2060709230))].InnerText != string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("kkjkilalhmhlemololfmklmmkldnjlknpiboekiojkpoljgpljnpfkea", 1780722010)))
                        continue;

                    handle = Buddy.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("comfcaegppkgkachkpihfaaicahiomniipejfpljoockkljknmallnhlkoolhofmbommnndnnnknmnbodliodmpommgpbmnp", 1972788385)), nsMgr).InnerText;
                    string role = roleNode.InnerText;
                    // For this role, a known buddy is unblocked and the handle is queued. Unlike
                    // the Hide branch, no status-changed event is raised here.
                    if (role == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("kecochjopgappghpehop", 1763238409))) {
                        if (BuddyList.ContainsKey(handle))
                            ((MSNBuddy)(BuddyList[handle])).Blocked = false;
                        if (!requestedBLs.ContainsKey(handle))
                            requestedBLs.Add(handle, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ofjf", 1671059755)));
                    }
                    else if (role == "Hide") {
                        if (BuddyList.ContainsKey(handle)) {
                            ((MSNBuddy)(BuddyList[handle])).Blocked = true;
                            RaiseBuddyStatusChanged(this, handle);
                        }
                        if (!requestedBLs.ContainsKey(handle))
                            requestedBLs.Add(handle, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("olfn", 1587402122)));
                    }
                    else if (role == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("lnegnolgdpchgojhioaikohiaooi", 1651860619))) {
                        // This branch acts only when the member has a Deleted child with a given
                        // text. A member without that child is ignored here.
                        XmlNode deleted = Buddy.SelectSingleNode("AddressBook:Deleted", nsMgr);
                        if (deleted != null && deleted.InnerText == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("iecmaejmieanmehnldon", 1052426722))) {
                            // An empty stamp means this is the initial load, so the handle is
                            // parked in pendingBuddies for later and not added now.
                            if (MSNAdressbookLastchange == "") {
                                this.pendingBuddies.Add(handle, handle);
                            }
                            else {
                                // handled starts as true, so with no handler attached the buddy is
                                // added automatically. A handler can decline by setting the ref
                                // argument to false.
                                handled = true;
                                if (this.buddyAddYouRequestHandler != null)
                                    this.buddyAddYouRequestHandler(this, handle, ref handled);
                                if (handled)
                                    AddBuddy(handle);
                            }
                        }
                    }
                }
            }

            // If the reply has no owner LastChange node, the stored lastChange keeps its previous
            // value.
            XmlNode contact = Document.SelectSingleNode("//AddressBook:OwnerNamespace/AddressBook:LastChange", nsMgr);
            if (contact != null) {
                this.lastChange = contact.InnerText;
            }

            RaiseLog(this, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("bcfmaemmkddnlcknkcbofdiocdpobcgpnbnpgndaaclafbcbkbjbmaacmahcgbocebfdgamdeadeiakeflafophfipofppfgnpmgeldh", 1928447185)));

            // Account is split on '@' for the domain part (index 1) and the local part (index 0).
            // An account with no '@' makes index 1 out of range and throws before anything is
            // sent.
            string slRequest = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("aenhogeikglijdcjedjjjfakcbhknfokjcfllaml", 305888516)) + Account.Split('@')[1] + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("pbmjiddkddkkhfblbbilmfplicgmkanm", 1048681469)) + Account.Split('@')[0] + "\" t=\"1\"><s l=\"3\" n=\"IM\" /><s l=\"3\" n=\"PE\" /><s l=\"3\" n=\"PD\" /><s l=\"3\" n=\"PF\"/></c></d></ml>";
            // The message is the command text, the transaction id, the payload length in
            // characters and then the payload. The post-increment gives this message the current
            // id and moves the counter on for the batches below.
            socket.Send(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jkefjklfokcgphjg", 1015043176)) + this.transactionId++ + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ebel", 455783412)) + slRequest.Length + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("fcbnpbin", 384553240)) + slRequest);
            this.expectedMessageCode = 0;

            i = 0;
            XmlDocument mlDocument = new XmlDocument();
            mlDocument.LoadXml(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("kbaoiehoeeoofpepodmpmadaoojakpabiohbbapbmpfcmomchceddcldcpbe", 714334174)));
            // Hashtable enumeration order is unspecified, so which handles share a batch does not
            // follow the order they were added in.
            foreach (DictionaryEntry item in requestedBLs) {
                if (i == 70) {
                    if (this.expectedMessageCode == 0)
                        this.expectedMessageCode = this.transactionId;
                    socket.Send(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mklkmkclbljlciam", 231844715)) + this.transactionId++ + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mfbf", 494227772)) + mlDocument.InnerXml.Length + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("indncnkn", 618058699)) + mlDocument.InnerXml);
                    i = 0;
                }
                // Each batch starts from a fresh copy of the template, so entries from a batch
                // already sent are not repeated.
                if (i == 0) {
                    mlDocument = new XmlDocument();
                    mlDocument.LoadXml(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("gfmheidiaikibdbjkhijiepjkcgkgdnkecelndllidcmicjmdganpfhnocon", 2134277146)));
                }

                // Each key must contain '@'. addy[1] is the domain and addy[0] the local part, and
                // a key without '@' throws at addy[1].
                addy = ((string)item.Key).Split('@');
                tmpNode = mlDocument.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mlccjljcepadaphdalodcofegnmeildfdokfcjbgmkigmipgligh", 202973837)) + addy[1] + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("lehmdiom", 639420201)));
                // One domain element is created per domain per batch and reused for later handles
                // with the same domain.
                if (tmpNode == null) {
                    tmpNode = mlDocument.CreateElement(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("lhip", 583530519)));
                    XmlAttribute domainAttrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("dhka", 1856637445)));
                    domainAttrib.Value = addy[1];
                    tmpNode.Attributes.Append(domainAttrib);
                    mlDocument.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jcdfgckfbgbgnfig", 1129861882))).AppendChild(tmpNode);
                }

                node = mlDocument.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("pnchmnjhhbbidbiidnoifagjjpmjlndkgalkflblpmilpkplokgm", 209547952)) + addy[1] + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("fcnnaceoofloigcplfjpebaaefhajeoalcfbgfmbfadcpbkcppadophd", 265018627)) + addy[0] + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mipchigdfmndpmeecmlelhcfmmjffhagpihgpgogogfhkhmhigdidgkibkbjlkijojpjhfgkaknkbfellglllecmkejm", 716779370)) + item.Value + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("afjjiiakfihk", 1174116654)));
                if (node == null) {
                    node = mlDocument.CreateElement(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("pbba", 1805713596)));
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("fehf", 711612119)));
                    attrib.Value = addy[0];
                    node.Attributes.Append(attrib);
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("idod", 1265974724)));
                    // The tag from requestedBLs picks this attribute's value. Two specific tags
                    // map to their own values, and every other tag gets the fallback value.
                    if ((string)item.Value == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("finn", 2064047436)))
                        attrib.Value = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("inlkencl", 1757064101));
                    else if ((string)item.Value == string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("egfj", 1184404786)))
                        attrib.Value = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("emdo", 740483986));
                    else
                        attrib.Value = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mnma", 1948847275));
                    node.Attributes.Append(attrib);
                    tmpNode.AppendChild(node);

                    // Each new contact gets three s children, named IM, PE and PF, each with one
                    // further attribute value.
                    snode = mlDocument.CreateElement("s");
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ggkp", 1159854586)));
                    attrib.Value = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mgfa", 1603601721));
                    snode.Attributes.Append(attrib);
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("edhc", 2004625094)));
                    attrib.Value = "IM";
                    snode.Attributes.Append(attrib);
                    node.AppendChild(snode);

                    snode = mlDocument.CreateElement("s");
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("nbpc", 1627598513)));
                    attrib.Value = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("afch", 2115269149));
                    snode.Attributes.Append(attrib);
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ofll", 1235204848)));
                    attrib.Value = "PE";
                    snode.Attributes.Append(attrib);
                    node.AppendChild(snode);

                    snode = mlDocument.CreateElement("s");
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("bkmm", 101829685)));
                    attrib.Value = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("heof", 2031181332));
                    snode.Attributes.Append(attrib);
                    attrib = mlDocument.CreateAttribute(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("igdm", 1404027642)));
                    attrib.Value = "PF";
                    snode.Attributes.Append(attrib);
                    node.AppendChild(snode);
                }
                i++;
            }

            // With 70 or fewer handles no batch was flushed inside the loop. expectedMessageCode
            // is then set to the id of this final send.
            if (this.expectedMessageCode == 0)
                this.expectedMessageCode = this.transactionId;
            // This always sends the last, possibly partial, batch. The counter is incremented once
            // more, so its value after the call is one past the final message's id.
            socket.Send(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("oonjooekdplkemcl", 787455405)) + this.transactionId++ + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("denp", 467336483)) + mlDocument.InnerXml.Length + string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jaekdalk", 1225106428)) + mlDocument.InnerXml);
        }
    }

    #endregion Class: MSNClient
}
