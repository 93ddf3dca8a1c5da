using System;

namespace Synoren.IM.Skype {
    /// <summary>
    /// Every field starts as an empty string rather than null, so a new record can be read or
    /// concatenated without a null check.
    /// </summary>
    internal class BuddyRecord {
        public string Label = "";
        public string Remark = "";
        /// <summary>
        /// Token defaults to empty like the other fields, so an unset token cannot be told from an
        /// empty one.
        /// </summary>
        public string Token = "";
    }

    /// <summary>
    /// A SkypeBuddy object. Collates a Skype buddy's group, status and account, available via accessors
    /// </summary>
    public class SkypeBuddy {
        /// <summary>
        /// Random variable storage space for passing data around as needed
        /// </summary>
        public Object Tag;
        /// <summary>
        /// Buddy's group
        /// </summary>
        public string Group = "";
        /// <summary>
        /// Buddy's Nickname
        /// </summary>
        public string Nickname = "";
        /// <summary>
        /// Buddy's account
        /// </summary>
        public string Account = "";
        /// <summary>
        /// Buddy's current status
        /// </summary>
        public SkypeStatus Status = SkypeStatus.Offline;
    }
}
