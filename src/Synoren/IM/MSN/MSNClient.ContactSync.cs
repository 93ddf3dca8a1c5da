/*
 * Downloads the address book over HTTP, sorts each contact address into a list table, and updates
 * Blocked on matching BuddyList entries. It then pushes that table over the socket in XML batches.
 * State lives on the partial class: AuthTicket feeds the request, transactionId numbers every
 * socket command, and LastSyncId records the id of the first batch sent. If RequestXml returns
 * null, nothing happens after the log line. The parse pass finishes before any batch is built,
 * because batching reads the completed table.
 */
using System;
using System.Collections;
using System.Xml;

namespace Synoren.IM.MSN
{
    public partial class MSNClient : IMBase
    {
        private void SyncContacts()
        {
            #region Full Buddy List Sync
            RaiseOnLog(this, "Synchronizing Address Book.");

            // The request body is AuthTicket wrapped between two string table entries, so the
            // ticket must already be set before this method runs.
            string packet_body = Resources.StringTable._d574bb1a8f3e9cbc("", 1965559885) + AuthTicket +
                Resources.StringTable._d574bb1a8f3e9cbc("", 492606398);

            XmlDocument addressbook_response =
                RequestXml("https://omega.contacts.msn.com/abservice/SharingService.asmx",
                Resources.StringTable._d574bb1a8f3e9cbc("", 705226299),
                packet_body);

            // al maps each contact address to the list value it will be sent under, while al_tmp
            // collects addresses from the third role branch below.
            Hashtable al = new Hashtable();
            Hashtable al_tmp = new Hashtable();

            // If we got a response, we can process it
            if (addressbook_response != null)
            {
                //make some namespaces
                XmlNamespaceManager ns = new XmlNamespaceManager(addressbook_response.NameTable);
                ns.AddNamespace("ab", "http://www.msn.com/webservices/AddressBook");

                XmlNodeList contactNodes = addressbook_response.SelectNodes(Resources.StringTable._d574bb1a8f3e9cbc("", 1451175585), ns);

                foreach (XmlNode con in contactNodes)
                {
                    // The text of con_ann is the role compared in both branches below, and every
                    // email node of this contact shares it.
                    XmlNode con_ann = con.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("", 2024750058), ns);
                    XmlNodeList emails = con.SelectNodes(Resources.StringTable._d574bb1a8f3e9cbc("", 218201861), ns);
                    foreach (XmlNode email in emails)
                    {
                        // Each email node is tested twice against different attribute values, so a
                        // single node can pass into both branches.
                        if (email.Attributes[Resources.StringTable._d574bb1a8f3e9cbc("", 860989409)].InnerText ==
                            Resources.StringTable._d574bb1a8f3e9cbc("", 792753961))
                        {
                            string member_name = email.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("", 1987036753), ns).InnerText;
                            if (con_ann.InnerText == Resources.StringTable._d574bb1a8f3e9cbc("", 1115844093))
                            {
                                al.Add(member_name, Resources.StringTable._d574bb1a8f3e9cbc("", 318619132));
                            }
                        }

                        if (email.Attributes[Resources.StringTable._d574bb1a8f3e9cbc("", 511873486)].InnerText ==
                            Resources.StringTable._d574bb1a8f3e9cbc("", 1193322133))
                        {
                            string passport = email.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("", 1143612044), ns).InnerText;
                            string role = con_ann.InnerText;

                            // The role chooses both the Blocked flag applied to an existing buddy
                            // and the list value stored for the address.
                            if (role == Resources.StringTable._d574bb1a8f3e9cbc("", 1625484910))
                            {
                                if (BuddyList.ContainsKey(passport))
                                {
                                    ((MSNBuddy)BuddyList[passport]).Blocked = false;
                                }
                                // ContainsKey keeps the first value recorded for an address, so an
                                // address seen under two roles keeps whichever role was met first.
                                if (!al.ContainsKey(passport))
                                {
                                    al.Add(passport, Resources.StringTable._d574bb1a8f3e9cbc("", 804210723));
                                }
                            }
                            else if (role == Resources.StringTable._d574bb1a8f3e9cbc("", 587219075))
                            {
                                if (BuddyList.ContainsKey(passport))
                                {
                                    ((MSNBuddy)BuddyList[passport]).Blocked = true;
                                    // Only blocking raises a status change; the unblock branch
                                    // above changes the flag without raising any event.
                                    RaiseOnBuddyStatusChanged(this, passport);
                                }
                                if (!al.ContainsKey(passport))
                                {
                                    al.Add(passport, Resources.StringTable._d574bb1a8f3e9cbc("", 501305821));
                                }
                            }
                            else if (role == Resources.StringTable._d574bb1a8f3e9cbc("", 1068026078))
                            {
                                al_tmp.Add(passport, passport);
                            }
                        }
                    }
                }

                RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 728621374));
                // The postfix increment sends the current id and then advances it, so each command
                // sent in this method carries its own id.
                socket.Send(Resources.StringTable._d574bb1a8f3e9cbc("", 1872924457) + transactionId++ + " AL\r\n");

                // LastSyncId is zeroed so the checks below can tell whether any batch has been
                // sent yet.
                LastSyncId = 0;
                int count = 0;

                //reset the xml the we use for api calls (maybe not neccessary...)
                XmlDocument doc = null;
                doc = new XmlDocument();
                // If al is empty the loop never replaces this document, so it is the one the final
                // send carries.
                doc.LoadXml(Resources.StringTable._d574bb1a8f3e9cbc("", 1234513101));

                // Hashtable enumeration order is unspecified, so which addresses share a batch
                // does not follow the order contacts appeared in the response.
                foreach (DictionaryEntry entry in al)
                {
                    // Batches hold 100 entries; with 250 addresses a batch is sent on reaching the
                    // 101st and 201st entries, and the send after the loop carries the remaining
                    // 50.
                    if (count == 100)
                    {
                        if (LastSyncId == 0)
                        {
                            // Because the increment in the send is postfix, the id stored here is
                            // the id that send uses; only the first batch's id is kept.
                            LastSyncId = transactionId;
                        }
                        socket.Send(Resources.StringTable._d574bb1a8f3e9cbc("", 1003360133) + transactionId++ +
                            Resources.StringTable._d574bb1a8f3e9cbc("", 665626814) + doc.InnerXml.Length +
                            Resources.StringTable._d574bb1a8f3e9cbc("", 985543022) + doc.InnerXml);
                        count = 0;
                    }

                    // A fresh document starts each batch, both on the first entry and right after
                    // every flush.
                    if (count == 0)
                    {
                        doc = new XmlDocument();
                        doc.LoadXml(Resources.StringTable._d574bb1a8f3e9cbc("", 2017831595));
                    }

                    // parts[0] is the text before the '@' and parts[1] the text after it, used as
                    // the domain grouping key.
                    string[] parts = ((string)entry.Key).Split('@');

                    // Contacts are grouped under one element per domain, found by an XPath built
                    // from parts[1] and created on first use.
                    XmlNode domain = doc.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("", 274165760) + parts[1] +
                        Resources.StringTable._d574bb1a8f3e9cbc("", 1665782813));
                    if (domain == null)
                    {
                        domain = doc.CreateElement(Resources.StringTable._d574bb1a8f3e9cbc("", 1424624676));
                        XmlAttribute domain_attr = doc.CreateAttribute(Resources.StringTable._d574bb1a8f3e9cbc("", 1475848948));
                        domain_attr.Value = parts[1];
                        domain.Attributes.Append(domain_attr);
                        // New domain elements are appended under the node found by this fixed path
                        // in the batch template.
                        doc.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("", 896257936)).AppendChild(domain);
                    }

                    // The lookup matches domain, local part and list value together, so a contact
                    // element is created only when no identical one exists in this batch.
                    XmlNode contact = doc.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("", 522436778) + parts[1] +
                        Resources.StringTable._d574bb1a8f3e9cbc("", 1898040760) + parts[0] +
                        Resources.StringTable._d574bb1a8f3e9cbc("", 50989774) + entry.Value +
                        Resources.StringTable._d574bb1a8f3e9cbc("", 174543887));
                    if (contact == null)
                    {
                        contact = doc.CreateElement(Resources.StringTable._d574bb1a8f3e9cbc("", 147240393));

                        XmlAttribute attr = doc.CreateAttribute(Resources.StringTable._d574bb1a8f3e9cbc("", 1972788385));
                        attr.Value = parts[0];
                        contact.Attributes.Append(attr);

                        attr = doc.CreateAttribute(Resources.StringTable._d574bb1a8f3e9cbc("", 2060709230));
                        attr.Value = (string)entry.Value;
                        contact.Attributes.Append(attr);

                        attr = doc.CreateAttribute(Resources.StringTable._d574bb1a8f3e9cbc("", 1780722010));
                        // The third attribute takes one of two table values depending on whether
                        // the list value equals one particular table entry.
                        if ((string)entry.Value == Resources.StringTable._d574bb1a8f3e9cbc("", 1587402122))
                        {
                            attr.Value = Resources.StringTable._d574bb1a8f3e9cbc("", 1671059755);
                        }
                        else
                        {
                            attr.Value = Resources.StringTable._d574bb1a8f3e9cbc("", 1763238409);
                        }
                        contact.Attributes.Append(attr);

                        domain.AppendChild(contact);
                    }

                    count++;
                }

                // If no batch was sent inside the loop, the final send is the first one and its id
                // is recorded here.
                if (LastSyncId == 0)
                {
                    LastSyncId = transactionId;
                }
                // This final send carries the last batch of 1 to 100 entries, or the initial
                // document when al is empty, with the serialized XML length placed before the
                // body.
                socket.Send(Resources.StringTable._d574bb1a8f3e9cbc("", 106090576) + transactionId++ +
                    Resources.StringTable._d574bb1a8f3e9cbc("", 1052426722) + doc.InnerXml.Length +
                    Resources.StringTable._d574bb1a8f3e9cbc("", 1651860619) + doc.InnerXml);
            }
            #endregion
        }
    }
}
