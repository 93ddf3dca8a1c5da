/*
 * Runs a Skype session through imo.im's web endpoint using form-encoded HTTP POSTs that carry JSON
 * bodies. The constructor starts two background loops. Heartbeat sends one queued request from
 * m_Sends every half second. ReadyToSend polls once a second with an empty message list once a
 * session id exists. Both loops pass replies to handle_recv, which updates login state, buddies
 * and groups and raises the base-class events. Login fetches the xid/iat cookies and queues
 * rest_rpc; its reply supplies ssid, which triggers Authenticate, and a later "signed_on" account
 * message sets Logined. All threads share xid, iat, ssid, m_Ack and the sequence counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Synoren.IMLicense;

namespace Synoren.IM.Skype
{
	/// <summary>
	/// IM Client Class for Skype
	/// </summary>
	public class SkypeClient : IMBase
	{
		/// <summary>
		/// Sent with every request, and also embedded as the "ua" value of the page-load event that
		/// LoginInit queues.
		/// </summary>
		private const string USER_AGENT = "Mozilla/5.0 (Windows NT 5.1; rv:18.0) Gecko/20100101 Firefox/18.0";

		/// <summary>
		/// Raised by handle_recv for each incoming buddy_request; handlers may overwrite the action
		/// passed by reference, which starts as Accept.
		/// </summary>
		public event OnBuddyAddYouRequestSkypeEventHandler OnBuddyAddYouRequest;

		/// <summary>
		/// nickname
		/// </summary>
		public string Nickname = "";

		/// <summary>
		/// status
		/// </summary>
		public SkypeStatus mStatus;

		/// <summary>
		/// The setter always stores the value. It queues set_status and raises OnStatusChanged only
		/// while Logined, so a status chosen before sign-on is pushed later, when handle_recv
		/// assigns Status = mStatus after "signed_on".
		/// </summary>
		public SkypeStatus Status
		{
			get { return mStatus; }
			set
			{
				mStatus = value;

				if (!Logined)
				{
					return;
				}

				SetStatus(SkypeStatus2Str(value));

				RaiseOnStatusChanged(this, new EventArgs());
			}
		}

		/// <summary>
		/// The action travels by ref so the subscriber's choice comes back to handle_recv; with no
		/// subscriber it keeps the caller's value.
		/// </summary>
		protected void RaiseBuddyAddYouRequest(object sender, string newBuddy, string comment, ref SkypeBuddyAddYouRequestAction action)
		{
			if (OnBuddyAddYouRequest != null)
			{
				OnBuddyAddYouRequest(sender, newBuddy, comment, ref action);
			}
		}

		/// <summary>
		/// Set only by Exit; both loops test it before each pass, and handle_recv drops replies
		/// once it is set.
		/// </summary>
		private bool IsExit;
		/// <summary>
		/// Enables the ack polling in ReadyToSend. It is set by Authenticate or a completed
		/// account_login entry and cleared on login start, disconnect and logout; it is distinct
		/// from the base Logined flag, which only "signed_on" sets.
		/// </summary>
		private bool IsLogined;
		/// <summary>
		/// Stops Login from starting a second attempt while one is in progress; it is reset when
		/// authentication finishes or the first GET fails.
		/// </summary>
		private bool HasLogining;
		/// <summary>
		/// FIFO of BuddyRecord entries filled by asyncSend; Heartbeat sends entry 0 and removes it
		/// after the attempt, whether it succeeded or failed.
		/// </summary>
		private ArrayList m_Sends = new ArrayList();
		private int _seq_id = 0;
		/// <summary>
		/// Returns the current value and then increments, so every read uses up a number (0, 1, 2,
		/// …) even if the JSON built with it is never sent; Login and Logout reset it to 0.
		/// </summary>
		private int SEQID { get { return _seq_id++; } }
		/// <summary>
		/// Highest "seq" seen in server messages; request builders echo it as "ack".
		/// </summary>
		private int m_Ack;
		/// <summary>
		/// xid and iat hold imo.im cookie values and are sent as a hand-built Cookie header on
		/// every POST.
		/// </summary>
		private string xid = "";
		private string iat = "";
		/// <summary>
		/// Session id taken from the rest_rpc reply; while it is empty, ReadyToSend does not poll.
		/// </summary>
		private string ssid = "";

		/// <summary>
		/// init
		/// </summary>
		public SkypeClient()
		{
			// Both loops start immediately and run until Exit, idling while there is no queue
			// entry or no session.
			Thread tSend = new Thread(Heartbeat);
			tSend.Start();

			Thread tRecv = new Thread(ReadyToSend);
			tRecv.Start();
		}

		/// <summary>
		/// Only raises the flag; each loop finishes its current request and sleep before it stops.
		/// </summary>
		public void Exit()
		{
			IsExit = true;
		}

		/// <summary>
		/// Add a buddy
		/// </summary>
		/// <param name="group">Group</param>
		/// <param name="buddy">Buddy</param>
		public void AddBuddy(string group, string buddy)
		{
			// Does nothing for a buddy already listed. The local BuddyList is not changed here;
			// the new entry arrives later as a buddy_added message in handle_recv.
			if (BuddyList.ContainsKey(buddy))
			{
				return;
			}

			// Caller-supplied strings pass through JavaScriptStringEncode so quotes or backslashes
			// in them cannot break the JSON literal.
			string json = "{" +
				"    \"ack\": " + m_Ack + "," +
				"    \"ssid\": \"" + ssid + "\"," +
				"    \"messages\": [" +
				"        {" +
				"            \"to\": {" +
				"                \"system\": \"im\"" +
				"            }," +
				"            \"from\": {" +
				"                \"system\": \"client\"," +
				"                \"ssid\": \"" + ssid + "\"" +
				"            }," +
				"            \"data\": {" +
				"                \"data\": {" +
				"                    \"buid\": \"" + HttpUtility.JavaScriptStringEncode(buddy) + "\"," +
				"                    \"group\": \"" + HttpUtility.JavaScriptStringEncode(group) + "\"," +
				"                    \"uid\": \"" + HttpUtility.JavaScriptStringEncode(Account) + "\"," +
				"                    \"proto\": \"prpl-skype\"," +
				"                    \"ssid\": \"" + ssid + "\"" +
				"                }," +
				"                \"method\": \"add_buddy\"" +
				"            }," +
				"            \"seq\": " + SEQID +
				"        }" +
				"    ]" +
					"}";

			// Only queued; Heartbeat posts it later with form method forward_to_server.
			asyncSend("add_buddy", "forward_to_server", json);
		}

		/// <summary>
		/// Delete a buddy
		/// </summary>
		/// <param name="buddy">Buddy</param>
		public void DeleteBuddy(string buddy)
		{
			// Acts only on known buddies, and unlike AddBuddy it removes the local entry
			// immediately instead of waiting for the server.
			if (!BuddyList.ContainsKey(buddy))
			{
				return;
			}

			// The group is fixed as "Skype" whatever group the buddy is in locally.
			string json = "{" +
			"    \"ack\": " + m_Ack + "," +
			"    \"ssid\": \"" + ssid + "\"," +
			"    \"messages\": [" +
			"        {" +
			"            \"to\": {" +
			"                \"system\": \"im\"" +
			"            }," +
			"            \"from\": {" +
			"                \"system\": \"client\"," +
			"                \"ssid\": \"" + ssid + "\"" +
			"            }," +
			"            \"data\": {" +
			"                \"data\": {" +
			"                    \"buid\": \"" + HttpUtility.JavaScriptStringEncode(buddy) + "\"," +
			"                    \"group\": \"Skype\"," +
			"                    \"uid\": \"" + HttpUtility.JavaScriptStringEncode(Account) + "\"," +
			"                    \"proto\": \"prpl-skype\"," +
			"                    \"ssid\": \"" + ssid + "\"" +
			"                }," +
			"                \"method\": \"del_buddy\"" +
			"            }," +
			"            \"seq\": " + SEQID +
			"        }" +
			"    ]" +
				"}";

			asyncSend("del_buddy", "forward_to_server", json);

			// Raised before removal, so handlers can still find the buddy in BuddyList.
			RaiseOnDeleteBuddy(this, buddy);
			BuddyList.Remove(buddy);
		}

		/// <summary>
		/// is typing
		/// </summary>
		/// <param name="buddy">Buddy</param>
		private void SendTyping(string buddy)
		{
			string json = "{" +
			"    \"ack\": " + m_Ack++ + "," +
			"    \"ssid\": \"" + ssid + "\"," +
			"    \"messages\": [" +
			"        {" +
			"            \"to\": {" +
			"                \"system\": \"im\"" +
			"            }," +
			"            \"from\": {" +
			"                \"system\": \"client\"," +
			"                \"ssid\": \"" + ssid + "\"" +
			"            }," +
			"            \"data\": {" +
			"                \"data\": {" +
			"                    \"buid\": \"" + HttpUtility.JavaScriptStringEncode(Account) + "\"," +
			"                    \"typing_state\": \"typing\"," +
			"                    \"uid\": \"" + HttpUtility.JavaScriptStringEncode(buddy) + "\"," +
			"                    \"proto\": \"prpl-skype\"," +
			"                    \"ssid\": \"" + ssid + "\"" +
			"                }," +
			"                \"method\": \"im_typing\"" +
			"            }," +
			"            \"seq\": " + SEQID +
			"        }" +
			"    ]" +
		"}";

			asyncSend("im_typing", "forward_to_server", json);
		}

		/// <summary>
		/// request_id counter for send_im, starting at 1 and incremented once per SendMessage call.
		/// </summary>
		private int x_id = 1;

		/// <summary>
		/// Send Message
		/// </summary>
		/// <param name="buddy">User</param>
		/// <param name="message">Text</param>
		public void SendMessage(string buddy, string message)
		{
			// The text passes through Global.MessageCheckRegister and is then round-tripped
			// through UTF-8 bytes before it is escaped into the JSON.
			byte[] m = System.Text.Encoding.UTF8.GetBytes(Global.MessageCheckRegister(message));
			string message_str = System.Text.Encoding.UTF8.GetString(m);

			string json = "{" +
			"    \"ack\": " + m_Ack++ + "," +
			"    \"ssid\": \"" + ssid + "\"," +
			"    \"messages\": [" +
			"        {" +
			"            \"to\": {" +
			"                \"system\": \"im\"" +
			"            }," +
			"            \"from\": {" +
			"                \"system\": \"client\"," +
			"                \"ssid\": \"" + ssid + "\"" +
			"            }," +
			"            \"data\": {" +
			"                \"data\": {" +
			"                    \"buid\": \"" + HttpUtility.JavaScriptStringEncode(buddy) + "\"," +
			"                    \"msg\": \"" + HttpUtility.JavaScriptStringEncode(message_str) + "\"," +
			"                    \"uid\": \"" + HttpUtility.JavaScriptStringEncode(Account) + "\"," +
			"                    \"proto\": \"prpl-skype\"," +
			"                    \"ssid\": \"" + ssid + "\"" +
			"                }," +
			"                \"method\": \"send_im\"," +
			"                \"request_id\": " + x_id++ +
			"            }," +
			"            \"seq\": " + SEQID +
				"        }" +
				"    ]" +
				"}";

			asyncSend("send_im", "forward_to_server", json);
		}

		/// <summary>
		/// Maps imo "primitive" strings to SkypeStatus; any unrecognised string, including null,
		/// yields Offline.
		/// </summary>
		public static SkypeStatus Str2SkypeStatus(string str)
		{
			switch (str)
			{
				case "available":
					return SkypeStatus.Online;
				case "busy":
					return SkypeStatus.Busy;
				case "invisible":
					return SkypeStatus.Invisible;
				case "idle":
					return SkypeStatus.Away;
			}

			return SkypeStatus.Offline;
		}

		/// <summary>
		/// Inverse of Str2SkypeStatus, e.g. Away → "idle" → Away; Offline and any other value
		/// become "offline".
		/// </summary>
		private static string SkypeStatus2Str(SkypeStatus status)
		{
			switch (status)
			{
				case SkypeStatus.Away:
					return "idle";
				case SkypeStatus.Busy:
					return "busy";
				case SkypeStatus.Invisible:
					return "invisible";
				case SkypeStatus.Online:
					return "available";
				default:
					return "offline";
			}
		}

		/// <summary>
		/// Once a second, while IsLogined is set and ssid is known, posts an empty message list
		/// whose ack is m_Ack + 1 (m_Ack 5 sends ack 6). The reply goes to handle_recv under the
		/// label "send_ack", which matches no special case and so follows the forward_to_client
		/// path.
		/// </summary>
		private void ReadyToSend()
		{
			string url = "https://imo.im/imo";

			while (!IsExit)
			{
				try
				{
					// Before a session exists the loop only sleeps.
					if (IsLogined && ssid != "")
					{
						var request = (HttpWebRequest)WebRequest.Create(url);
						request.Headers.Set("Cookie", "xid=" + xid + "; iat=" + iat);
						request.Accept = "text/plain, */*; q=0.01";
						request.KeepAlive = false;
						request.ContentType = "application/json, charset=UTF-8";
						request.UserAgent = USER_AGENT;
						// This second assignment replaces the JSON content type set above, so the
						// body is sent as a form.
						request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
						request.Referer = "https://imo.im/";
						request.Method = "POST";
						request.ProtocolVersion = HttpVersion.Version11;

						var json = "{" +
						"    \"ack\": " + (m_Ack + 1) + "," +
						"    \"ssid\":\"" + ssid + "\"," +
						"    \"messages\":[]" +
						"}";

						// The JSON travels URL-encoded as the "data" form field.
						var postData = "method=forward_to_server&data=" + HttpUtility.UrlEncode(json, Encoding.UTF8);

						var byteArray = Encoding.UTF8.GetBytes(postData);
						var dataStream = request.GetRequestStream();
						dataStream.Write(byteArray, 0, byteArray.Length);
						dataStream.Close();

						var response = (HttpWebResponse)request.GetResponse();
						var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
						var sp = sr.ReadToEnd();

						response.Close();

						handle_recv("send_ack", sp);
					}
				}
				catch (Exception ex)
				{
					// Errors are reported and the loop continues after its usual sleep; no request
					// is retried.
					FireOnError(this, "send_ack: " + ex.Message);
				}

				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Every 500 ms, if the queue has entries, posts the head entry with Remark as the form
		/// "method" and Token as "data", then dispatches the reply by Label. This sends at most
		/// about two queued requests a second, so bursts such as the post-sign-on requests go out
		/// one after another.
		/// </summary>
		private void Heartbeat()
		{
			HttpWebRequest request = null;
			HttpWebResponse response = null;

			var method = string.Empty;

			while (!IsExit)
			{
				// Records whether an entry was taken, so that finally removes only in that case.
				bool bJSON = false; ;
				BuddyRecord model = null;

				try
				{
					string url = "https://imo.im/imo";

					request = (HttpWebRequest)WebRequest.Create(url);
					request.Accept = "text/plain, */*; q=0.01";
					request.KeepAlive = false;
					request.ContentType = "application/json, charset=UTF-8";
					request.UserAgent = USER_AGENT;
					request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
					request.Referer = "https://imo.im/";
					request.Method = "POST";
					request.ProtocolVersion = HttpVersion.Version11;

					request.Headers.Set("Cookie", "xid=" + xid + "; iat=" + iat);

					if (m_Sends.Count > 0)
					{
						bJSON = true;

						// The head is read without removing it; removal happens in finally, so a
						// failing entry is dropped instead of being retried forever.
						model = (BuddyRecord)m_Sends[0];
						method = model.Label;

						if (model.Label == "rest_rpc")
						{
							// A CookieContainer is attached so that response.Cookies is filled in;
							// the xid/iat from this reply replace those stored by Login.
							request.CookieContainer = new CookieContainer();
						}

						var postData = "method=" + model.Remark + "&data=" + HttpUtility.UrlEncode(model.Token, Encoding.UTF8);

						var byteArray = Encoding.UTF8.GetBytes(postData);
						var dataStream = request.GetRequestStream();
						dataStream.Write(byteArray, 0, byteArray.Length);
						dataStream.Close();

						response = (HttpWebResponse)request.GetResponse();

						var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
						var json = sr.ReadToEnd();

						if (model.Label == "rest_rpc")
						{
							foreach (Cookie cookie in response.Cookies)
							{
								if (cookie.Name == "xid") xid = cookie.Value;
								if (cookie.Name == "iat") iat = cookie.Value;
							}
						}

						response.Close();

						handle_recv(model.Label, json);

						// A completed account_login entry marks the session as authenticated and
						// ends the login-in-progress state.
						if (model.Label == "account_login")
						{
							IsLogined = true;
							HasLogining = false;
						}
					}
				}
				catch (Exception ex)
				{
					// method holds the label of the last entry taken, so the message names the
					// request that failed.
					FireOnError(this, method + "] Heartbeat: " + ex.Message);
				}
				finally
				{
					// Removes by reference, so an entry that Logout's Clear already removed simply
					// is not found.
					if (bJSON && m_Sends.Count > 0)
					{
						lock (m_Sends)
						{
							m_Sends.Remove(model);
						}
					}
				}

				Thread.Sleep(500);
			}
		}

		/// <summary>
		/// Label is the name handle_recv routes the reply by, Remark is the form method, and Token
		/// is the JSON body; the entry is appended under the queue lock.
		/// </summary>
		private void asyncSend(string method, string action, string json)
		{
			BuddyRecord model = new BuddyRecord();
			model.Label = method;
			model.Remark = action;
			model.Token = json;

			lock (m_Sends)
			{
				m_Sends.Add(model);
			}
		}

		/// <summary>
		/// Called from both loops and from Authenticate; lock(this) serialises parsing and state
		/// changes. Monitor locks are reentrant, so Authenticate calling back in with
		/// "account_login" while the rest_rpc reply is still being handled does not deadlock.
		/// </summary>
		private void handle_recv(string method, string json)
		{
			if (IsExit)
			{
				return;
			}

			// An empty reply is ignored. Malformed JSON throws from JObject.Parse into the
			// caller's catch.
			if (json == "")
			{
				return;
			}

			lock (this)
			{
				JObject jo = JObject.Parse(json);
				JArray messages;

				switch (method)
				{
					case "rest_rpc":
						// ssid is the text between "new_ssid": " and the next quote, found by
						// Global.GetValueByKey. A non-null result queues log_event and
						// set_remember_me, then runs Authenticate synchronously on this thread.
						ssid = Global.GetValueByKey(json, @"""new_ssid"": """, "\"");

						if (ssid != null)
						{
							LoginInit();
							setRememberMe();
							Authenticate();
						}

						return;

					// Replies to account_login are not examined further.
					case "account_login":
						return;
				}

				// Only forward_to_client envelopes that carry a non-empty data.messages array
				// continue past these checks.
				if (jo["method"] == null)
				{
					return;
				}

				if (jo["method"].ToString() != "forward_to_client")
				{
					return;
				}

				if (jo["data"] == null)
				{
					return;
				}

				if (jo["data"]["messages"] == null)
				{
					return;
				}

				if (jo["data"]["messages"].ToString() == "")
				{
					return;
				}

				messages = JArray.Parse(jo["data"]["messages"].ToString());

				if (messages == null || messages.Count <= 0)
				{
					return;
				}

				// Before sign-on only "account" messages count. "signed_on" logs in and queues the
				// follow-up requests, and "disconnect" clears IsLogined and reports the reason. If
				// no sign-on happened, the rest of the batch is skipped; otherwise the same batch
				// also goes through the general loop below.
				if (!Logined)
				{
					foreach (JObject message in messages)
					{
						if (message["data"] == null) continue;
						if (message["data"]["type"] == null) continue;
						if (message["data"]["type"].ToString() != "account") continue;

						if (message["data"]["response"].ToString() == "signed_on")
						{
							Logined = true;
							Nickname = message["data"]["edata"]["alias"].ToString();

							RaiseOnLogin(this, new EventArgs());
							RaiseOnLog(this, "Login succeeded.");

							// Reassigning the stored status sends it to the server now that
							// Logined is true.
							Status = mStatus;

							// These three requests are queued and go out on later Heartbeat
							// passes.
							getAlphaForUser();
							observedUserActivity();
							getUnreadMessages();
						}

						if (message["data"]["method"].ToString() != "disconnect") continue;

						IsLogined = false;

						var errauth = message["data"]["edata"]["reason"].ToString();

						// Known reasons get specific messages; any other reason gets a generic
						// one.
						if (errauth == "uidpassword")
						{
							FireOnError(this, "Invalid Skype username/password.");
						}
						else if (errauth == "captcha")
						{
							FireOnError(this, "Your account is locked. You must go to https://imo.im/ to unlock your account.");
						}
						else
						{
							FireOnError(this, "Unknow error. Please try your Skype username/password at https://imo.im/.");
						}
					}

					if (!Logined)
					{
						return;
					}
				}

				foreach (JObject message in messages)
				{
					// m_Ack only rises: with m_Ack 4, a seq of 7 sets it to 7, and a later seq of
					// 6 leaves it at 7.
					if (message["seq"] != null && (int)message["seq"] > m_Ack)
					{
						m_Ack = (int)message["seq"];
					}

					if (message["data"] != null && message["data"]["type"] != null && message["data"]["type"].ToString() == "conv")
					{
						// Each received IM is raised and then marked read up to its own index.
						if (message["data"]["method"].ToString() == "recv_im")
						{
							RaiseOnMessage(this, message["data"]["edata"]["buid"].ToString(),
								Global.MessageCheckRegister(message["data"]["edata"]["msg"].ToString()));

							setMsgAsRead(message["data"]["edata"]["buid"].ToString(), message["data"]["edata"]["index"].ToString());
						}

						if (message["data"]["method"].ToString() == "recv_unread_msgs")
						{
							// edata is an object keyed by conversation buid, and each value holds
							// a "msgs" array; the loop walks the properties through First and
							// Next.
							JToken conversation = message["data"]["edata"].First;

							while (conversation != null)
							{
								JObject unread = JObject.Parse(((JProperty)conversation).Value.ToString());
								JArray msgs = JArray.Parse(unread["msgs"].ToString());
								string lastIndex = "";

								foreach (JObject msg in msgs)
								{
									// "timestamp" is read as seconds after 1970-01-01 with an
									// unspecified DateTime kind; for example, 86400 gives
									// 1970-01-02 00:00.
									RaiseOnOfflineMessage(this, msg["buid"].ToString(),
										Global.MessageCheckRegister(msg["msg"].ToString()),
										new DateTime(1970, 1, 1).AddSeconds(Convert.ToInt32(msg["timestamp"].ToString())));

									lastIndex = msg["index"].ToString();
								}

								// Marks the conversation read up to the index of the last message
								// raised for it.
								setMsgAsRead(((JProperty)conversation).Name, lastIndex);
								conversation = conversation.Next;
							}
						}
					}

					// The remaining handlers apply only to "blist" messages.
					if (message["data"] == null) continue;
					if (message["data"]["type"] == null) continue;
					if (message["data"]["type"].ToString() != "blist") continue;

					// Skipped when the reply belongs to an auth_add request, so answering a
					// request cannot raise the same request again.
					if (message["data"]["method"].ToString() == "buddy_request" && method != "auth_add")
					{
						var action = SkypeBuddyAddYouRequestAction.Accept;

						RaiseBuddyAddYouRequest(this, message["data"]["edata"]["buid"].ToString(),
							message["data"]["edata"]["msg"].ToString(), ref action);

						// Ignore sends nothing, Deny sends auth_deny, and Accept or any other
						// value sends auth_add.
						switch (action)
						{
							case SkypeBuddyAddYouRequestAction.Ignore:
								break;
							case SkypeBuddyAddYouRequestAction.Deny:
								sendAuthorization(message["data"]["edata"]["buid"].ToString(), "auth_deny");
								break;
							default:
								sendAuthorization(message["data"]["edata"]["buid"].ToString(), "auth_add");
								break;
						}
					}

					if (message["data"]["method"].ToString() == "buddy_status")
					{
						// edata is an array of status entries; entries for buids not in BuddyList
						// are skipped.
						JArray statuses = JArray.Parse(message["data"]["edata"].ToString());

						foreach (JObject item in statuses)
						{
							if (!BuddyList.ContainsKey(item["buid"].ToString())) continue;

							SkypeBuddy buddy = (SkypeBuddy)BuddyList[item["buid"].ToString()];
							buddy.Status = Str2SkypeStatus(item["primitive"].ToString());
							buddy.Nickname = item["alias"].ToString();

							RaiseOnBuddyStatusChanged(this, buddy.Account);
						}
					}

					if (message["data"]["method"].ToString() == "buddy_removed")
					{
						string removed = message["data"]["edata"]["buid"].ToString();

						if (BuddyList.ContainsKey(removed))
						{
							RaiseOnDeleteBuddy(this, removed);
							BuddyList.Remove(removed);
						}
					}

					// Everything after this point handles buddy_added only.
					if (message["data"]["method"].ToString() != "buddy_added") continue;

					bool hasNewBuddy = false;
					bool isInitialList = false;
					bool hasNewGroup = false;

					JArray added = JArray.Parse(message["data"]["edata"].ToString());

					foreach (JObject item in added)
					{
						if (BuddyList.ContainsKey(item["buid"].ToString())) continue;

						hasNewBuddy = true;

						// Decided at the first new buddy in the batch: it is true only if
						// BuddyList was empty at that moment, and it stays true. With an empty
						// list and three new buddies, no per-buddy OnAddBuddy is raised and one
						// OnReceiveBuddyList follows; with ten listed and one new, only OnAddBuddy
						// is raised.
						if (!isInitialList)
						{
							isInitialList = BuddyList.Count == 0;
						}

						SkypeBuddy buddy = new SkypeBuddy();
						buddy.Account = item["buid"].ToString();
						buddy.Nickname = item["alias"].ToString();
						buddy.Status = Str2SkypeStatus(item["primitive"].ToString());
						buddy.Group = item["group"].ToString();

						// GroupList uses the group name as both key and value.
						if (!GroupList.ContainsKey(buddy.Group))
						{
							hasNewGroup = true;
							GroupList.Add(buddy.Group, buddy.Group);
						}

						BuddyList.Add(buddy.Account, buddy);

						if (!isInitialList)
						{
							RaiseOnAddBuddy(this, buddy.Account);
						}
					}

					if (hasNewGroup)
					{
						RaiseOnReceiveGroupList(this, new EventArgs());
					}

					if (hasNewBuddy && isInitialList)
					{
						RaiseOnReceiveBuddyList(this, new EventArgs());
					}
				}
			}
		}

		/// <summary>
		/// Calls the licensing library's SkypeAuthString with the license credentials, cookies,
		/// ssid, a fresh sequence number, account and password, and blocks on it. It sets IsLogined
		/// before checking the result, so ack polling starts even when the result contains
		/// "Error:"; otherwise the result is handled as an account_login reply.
		/// </summary>
		private void Authenticate()
		{
			RaiseOnLog(this, "Authenticate account...");

			var result = Synoren.IMLicense.SkypeAuth.SkypeAuthString(LicenseServer, LicenseUser, LicensePassword,
				xid, iat, ssid, SEQID, Account, Password);

			IsLogined = true;
			HasLogining = false;

			if (result.IndexOf("Error:") >= 0)
			{
				FireOnError(this, result);
				return;
			}

			handle_recv("account_login", result);
		}

		/// <summary>
		/// Does nothing unless signed on.
		/// </summary>
		public override void Logout()
		{
			if (!Logined)
			{
				return;
			}

			HasLogining = false;
			Logined = false;

			// The queue is emptied first so that pending requests are discarded and the sign-off
			// request is queued after them.
			if (m_Sends.Count > 0)
			{
				lock (m_Sends)
				{
					m_Sends.Clear();
				}
			}

			// The sign-off JSON is built before ssid is cleared, so it still carries the live
			// session id.
			setImVisible();

			IsLogined = false;
			// Resetting ssid stops the ReadyToSend polling, and the sequence counter restarts at
			// 0.
			_seq_id = 0;
			ssid = "";

			BuddyList.Clear();
			GroupList.Clear();

			// Logout events are suppressed when the client is exiting.
			if (!IsExit)
			{
				RaiseOnLog(this, "Logout.");
				RaiseOnLogout(this, new EventArgs());
			}
		}

		/// <summary>
		/// Returns once rest_rpc is queued, not when the login completes; success is reported later
		/// through OnLogin from handle_recv.
		/// </summary>
		public override void Login()
		{
			if (HasLogining)
			{
				return;
			}

			HasLogining = true;

			RaiseOnLog(this, "Start logining...");

			Logined = false;
			IsLogined = false;

			_seq_id = 0;
			ssid = "";

			HttpWebRequest request = null;
			HttpWebResponse response = null;
			var url = "https://imo.im/";

			try
			{
				request = (HttpWebRequest)WebRequest.Create(url);
				// Without a CookieContainer, response.Cookies would stay empty and xid/iat would
				// not be captured.
				request.CookieContainer = new CookieContainer();
				request.UserAgent = USER_AGENT;
				request.KeepAlive = false;
				request.Method = "GET";
				response = (HttpWebResponse)request.GetResponse();

				foreach (Cookie cookie in response.Cookies)
				{
					if (cookie.Name == "xid") xid = cookie.Value;
					if (cookie.Name == "iat") iat = cookie.Value;
				}

				response.Close();

				rest_rpc();
			}
			catch (Exception ex)
			{
				// Clearing the flag lets Login be called again after a failed first request.
				HasLogining = false;
				RaiseOnLog(this, "Login: " + ex.Message);
			}
		}

		/// <summary>
		/// No session exists yet, so ack, seq and ssid are fixed at 0/"0". The reply is routed by
		/// the label "rest_rpc", and handle_recv reads new_ssid from it.
		/// </summary>
		private void rest_rpc()
		{
			string json = "{" +
				"    \"ack\":0," +
				"    \"ssid\":\"0\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"seq\":0," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"0\"" +
				"            }," +
				"            \"to\":{" +
				"                \"system\":\"session\"" +
				"            }," +
				"            \"data\":{" +
				"                \"method\":\"get_cookie_and_ssid\"," +
				"                \"data\":{" +
				"                    \"ssid\":\"0\"," +
				"                    \"kind\":\"reui\"," +
				"                    \"version\":1359081848.57" +
				"                }" +
				"            }" +
				"        }" +
				"    ]" +
			"}";

			asyncSend("rest_rpc", "rest_rpc", json);
		}

		/// <summary>
		/// Queues a log_event message describing a page load; the current ssid and USER_AGENT are
		/// inserted into fixed event data.
		/// </summary>
		private void LoginInit()
		{
			string content = "{" +
				"    \"ack\":0," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"monitor\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"uid\":null," +
				"                    \"proto\":null," +
				"                    \"events\":[" +
				"                        {" +
				"                            \"namespace\":\"reui.page_load\"," +
				"                            \"data\":{" +
				"                                \"load_time\":17333," +
				"                                \"page_loads\":1," +
				"                                \"referrer\":\"\"," +
				"                                \"winlocation\":\"https://imo.im/\"," +
				"                                \"doclocation\":\"https://imo.im/\"," +
				"                                \"version\":1359081848.57," +
				"                                \"ssid\":\"" + ssid + "\"," +
				"                                \"size\":[693," +
				"                                    465" +
				"                                ]," +
				"                                \"ua\":\"" + USER_AGENT + "\"" +
				"                            }," +
				"                            \"start_time\":1359350859.988," +
				"                            \"end_time\":1359350859.988" +
				"                        }" +
				"                    ]," +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"log_event\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("log_event", "forward_to_server", content);
		}

		/// <summary>
		/// Queues one request carrying two messages, a click_signoff log_event and signoff_all,
		/// each with its own sequence number (SEQID is read twice).
		/// </summary>
		private void setImVisible()
		{
			var content = "{" +
				"    \"ack\":" + m_Ack + "," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"monitor\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"uid\":null," +
				"                    \"proto\":null," +
				"                    \"events\":[" +
				"                        {" +
				"                            \"namespace\":\"reui.click_signoff\"," +
				"                            \"data\":1," +
				"                            \"start_time\":1359596831.126," +
				"                            \"end_time\":1359596831.126" +
				"                        }" +
				"                    ]," +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"log_event\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }," +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"session\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"signoff_all\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("signoff_all", "forward_to_server", content);
		}

		/// <summary>
		/// Set status
		/// </summary>
		/// <param name="status">Status</param>
		private void SetStatus(string status)
		{
			string json = "{" +
				"    \"ack\":" + m_Ack + "," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"session\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"primitive\":\"" + status + "\"," +
				"                    \"status\":\"\"," +
				"                    \"ad\":\"\"," +
				"                    \"auto_away\":true," +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"set_status\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("set_status", "forward_to_server", json);
		}

		/// <summary>
		/// The server answers with a recv_unread_msgs message, which the conv branch of handle_recv
		/// turns into offline-message events.
		/// </summary>
		private void getUnreadMessages()
		{
			string json = "{" +
				"    \"ack\":6," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"im\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"uid\":\"" + Account + "\"," +
				"                    \"proto\":\"prpl-skype\"," +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"get_unread_msgs\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("get_unread_msgs", "forward_to_server", json);
		}


		/// <summary>
		/// Queued during login, right after log_event, with "remember" set to false.
		/// </summary>
		private void setRememberMe()
		{
			string content = "{" +
				"    \"ack\":0," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"session\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"remember\":false," +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"set_remember_me\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
				"}";

			asyncSend("set_remember_me", "forward_to_server", content);
		}

		/// <summary>
		/// Queued after sign-on together with getAlphaForUser and getUnreadMessages.
		/// </summary>
		private void observedUserActivity()
		{
			string content = "{" +
				"    \"ack\":6," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"session\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"observed_user_activity\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("observed_user_activity", "forward_to_server", content);
		}

		private void getAlphaForUser()
		{
			string content = "{" +
				"    \"ack\":6," +
				"    \"ssid\":\"" + ssid + "\"," +
				"    \"messages\":[" +
				"        {" +
				"            \"to\":{" +
				"                \"system\":\"alpha\"" +
				"            }," +
				"            \"from\":{" +
				"                \"system\":\"client\"," +
				"                \"ssid\":\"" + ssid + "\"" +
				"            }," +
				"            \"data\":{" +
				"                \"data\":{" +
				"                    \"uid\":\"" + Account + "\"," +
				"                    \"proto\":\"prpl-skype\"," +
				"                    \"ssid\":\"" + ssid + "\"" +
				"                }," +
				"                \"method\":\"get_alpha_for_user\"" +
				"            }," +
				"            \"seq\":" + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("get_alpha_for_user", "forward_to_server", content);
		}

		/// <summary>
		/// method is both the JSON method and the queue label, so the reply to an auth_add request
		/// reaches handle_recv labelled "auth_add", which stops buddy_request handling for that
		/// reply.
		/// </summary>
		private void sendAuthorization(string buid, string method)
		{
			string content = "{" +
				"    \"ack\": " + m_Ack + "," +
				"    \"ssid\": \"" + ssid + "\"," +
				"    \"messages\": [" +
				"        {" +
				"            \"to\": {" +
				"                \"system\": \"im\"" +
				"            }," +
				"            \"from\": {" +
				"                \"system\": \"client\"," +
				"                \"ssid\": \"" + ssid + "\"" +
				"            }," +
				"            \"data\": {" +
				"                \"data\": {" +
				"                    \"buid\": \"" + HttpUtility.JavaScriptStringEncode(buid) + "\"," +
				"                    \"group\": \"Skype\"," +
				"                    \"alias\": \"\"," +
				"                    \"uid\": \"" + HttpUtility.JavaScriptStringEncode(Account) + "\"," +
				"                    \"proto\": \"prpl-skype\"," +
				"                    \"ssid\": \"" + ssid + "\"" +
				"                }," +
				"                \"method\": \"" + method + "\"" +
				"            }," +
				"            \"seq\": " + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend(method, "forward_to_server", content);
		}

		/// <summary>
		/// lastIndex is inserted as a bare JSON value without quotes or escaping; its callers pass
		/// the server's "index" field, or the last one in a batch.
		/// </summary>
		private void setMsgAsRead(string buid, string lastIndex)
		{
			string content = "{" +
				"    \"ack\": " + m_Ack + "," +
				"    \"ssid\": \"" + ssid + "\"," +
				"    \"messages\": [" +
				"        {" +
				"            \"to\": {" +
				"                \"system\": \"im\"" +
				"            }," +
				"            \"from\": {" +
				"                \"system\": \"client\"," +
				"                \"ssid\": \"" + ssid + "\"" +
				"            }," +
				"            \"data\": {" +
				"                \"data\": {" +
				"                    \"buid\": \"" + HttpUtility.JavaScriptStringEncode(buid) + "\"," +
				"                    \"last_index\": " + lastIndex + "," +
				"                    \"uid\": \"" + HttpUtility.JavaScriptStringEncode(Account) + "\"," +
				"                    \"proto\": \"prpl-skype\"," +
				"                    \"ssid\": \"" + ssid + "\"" +
				"                }," +
				"                \"method\": \"mark_msgs_as_read\"" +
				"            }," +
				"            \"seq\": " + SEQID +
				"        }" +
				"    ]" +
			"}";

			asyncSend("mark_msgs_as_read", "forward_to_server", content);
		}
	}
}
