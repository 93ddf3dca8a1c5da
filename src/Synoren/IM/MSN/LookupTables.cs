/*
 * Holds small shared data types. ParamPair is a name/value holder with a Low–High integer range,
 * and it starts with empty strings and zeros. LookupTables exposes static string-to-int
 * dictionaries that stay null until something assigns them. Versioned carries a major.minor
 * version that starts at 1.0.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Drawing.Imaging;

namespace Synoren.IM.MSN
{
    internal class ParamPair {
        public string Name;
        public string Value;
        public int Low;
        public int High;

        public ParamPair() {
            Name = "";
            Value = "";
            Low = 0;
            High = 0;
        }
    }
}

internal class LookupTables {
    internal static Dictionary<string, int> TokenIds;
    internal static Dictionary<string, int> ParamIds;
    internal static Dictionary<string, int> ResultIds;
    internal static Dictionary<string, int> KeyIds;
    internal static Dictionary<string, int> TagIds;
}

namespace callenex {
    public partial class Versioned : ICloneable {
        private int majorVersion;
        private int minorVersion;

        /// <summary>
        /// MemberwiseClone makes a shallow copy of every field, so the two version ints are copied
        /// by value.
        /// </summary>
        public object Clone() {
            return MemberwiseClone();
        }

        public Versioned() {
            majorVersion = 1;
            minorVersion = 0;
        }
        public int MajorVersion {
            get {
                return majorVersion;
            }
            set {
                majorVersion = value;
            }
        }
        public int MinorVersion {
            get {
                return minorVersion;
            }
            set {
                minorVersion = value;
            }
        }
    }
}
