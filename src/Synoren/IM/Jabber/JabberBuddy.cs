/*
 * Holds one contact's account, status, message, group and subscription flag as public mutable
 * fields.
 */
namespace Synoren.IM.Jabber
{
    public class JabberBuddy
    {
        /// <summary>
        /// The string fields start empty, not null; Status and Subscribe start at their type
        /// defaults.
        /// </summary>
        public string Account = "";
        public string StatusMessage = "";
        public JabberStatus Status;
        public string Group = "";
        public bool Subscribe;
        public object Tag;
        public JabberBuddy()
        {
        }

    }
}
