/*
 * Holds a mutable major and minor version pair, defaulting to 1.0.
 */
using System;

namespace callenex
{
    public partial class VersionInfo : ICloneable
    {
        private int major;
        private int minor;

        /// <summary>
        /// Both fields are ints, so the shallow member copy is already a fully independent clone.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public VersionInfo()
        {
            major = 1;
            minor = 0;
        }
        public int Major
        {
            get { return major; }
            set { major = value; }
        }
        public int Minor
        {
            get { return minor; }
            set { minor = value; }
        }
    }
}
