using System;

namespace callenex
{
    public partial class VersionInfo : ICloneable
    {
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
