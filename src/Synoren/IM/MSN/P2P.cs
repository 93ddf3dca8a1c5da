/*
 * Models MSN peer-to-peer transfers. MSNP2PSession is a mutable record of one transfer's state,
 * ids and data stream. MsnObjectContext reads an msnobj descriptor, optionally base64, into owner,
 * size, kind, path and hash. It rebuilds a descriptor by rereading the file at FilePath, hashing
 * its bytes, and then hashing the attribute string into the SHA1C value. P2PMessage converts a
 * binary header plus payload to and from bytes, and renders its fields as text.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Web;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Synoren.IM.MSN
{
    public class MSNP2PSession
    {
        public MSNP2PSessionStatus Status;
        public MSNP2PSessionMode Mode;
        public uint SessionId = 0;
        public uint Size = 0;
        public uint Position = 0;
        public uint SenderBaseId = 0;
        public uint ReceiverBaseId = 0;
        public uint SendId = 0;
        public string CallId = "";
        public string Branch = "";
        public System.IO.Stream DataStream;

        public string Buddy = "";
        public string PreContent = "";
        public string Filename = "";
        
        private uint mBaseID = 0;
        /// <summary>
        /// Each read returns the current value and then advances it, so after setting 5, reads
        /// yield 5, 6, 7. Any read, even one for display, uses up an id.
        /// </summary>
        public uint BaseID
        {
            get
            {
                return mBaseID++;
            }
            set
            {
                mBaseID = value;
            }
        }

        public System.Collections.ArrayList ReserveHeader = new System.Collections.ArrayList();
    }

    public class MsnObjectContext {
        /// <summary>
        /// Treats the input as plain text, not base64.
        /// </summary>
        public virtual void Parse(string context) {
            Parse(context, false);
        }

        /// <summary>
        /// Stores the raw input in Source before any decoding, then scans every header match.
        /// Titles are lowercased with the invariant culture, so matching ignores case. Fields whose
        /// titles do not appear keep their old values, so parsing into a used instance merges new
        /// values into it.
        /// </summary>
        public virtual void Parse(string context, bool encoded) {
            this.source = context;
            
            if (encoded) {
                // Invalid base64 throws FormatException here, after Source is set but before any
                // other field changes.
                byte[] data = System.Convert.FromBase64String(context);
            
                //to utf8 encoding
                context = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            }

            string decoded = TextCodec.Decode(context, System.Text.Encoding.Default);

            System.Text.RegularExpressions.MatchCollection matches = HeaderPattern.Matches(decoded);
            foreach (System.Text.RegularExpressions.Match match in matches) {
                string title = match.Groups[Resources.StringLookup.Get("", 1780262027  /* "Title" */ )].Value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                string value = match.Groups[Resources.StringLookup.Get("", 1086362833  /* "Value" */ )].Value;
                if (title == Resources.StringLookup.Get("", 750139152  /* "filename" */ )) {
                    owner = value;
                } else if (title == Resources.StringLookup.Get("", 1518676586  /* "filesize" */ )) {
                    // A non-numeric filesize throws FormatException and stops the scan, with
                    // fields from earlier matches already set.
                    size = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                } else if (title == Resources.StringLookup.Get("", 1171756013  /* "stream" */ )) {
                    // A stream value other than the three listed leaves Kind unchanged.
                    if (value == Resources.StringLookup.Get("", 1752726243  /* "Preview-Data" */ )) {
                        kind = MsnObjectKind.Picture;
                    } else if (value == Resources.StringLookup.Get("", 1977464570  /* "Preview-Request" */ )) {
                        kind = MsnObjectKind.Emoticon;
                    } else if (value == Resources.StringLookup.Get("", 753788451  /* "Stream" */ )) {
                        kind = MsnObjectKind.Sound;
                    }
                } else if (title == Resources.StringLookup.Get("", 528671881  /* "preview" */ )) {
                    filePath = value;
                } else if (title == Resources.StringLookup.Get("", 448900903  /* "msnobj" */ )) {
                    hash = value;
                }
            }
        }

        private string source;
        public string Source {
            get {
                return source;
            }
        }
        private string owner;
        public string Owner {
            get {
                return owner;
            }
            set {
                owner = value;
            }
        }
        private int size;
        public int Size {
            get {
                return size;
            }
            set {
                size = value;
            }
        }
        private MsnObjectKind kind;
        public MsnObjectKind Kind {
            get {
                return kind;
            }
            set {
                kind = value;
            }
        }
        private string filePath;
        public string FilePath {
            get {
                return filePath;
            }
            set {
                filePath = value;
            }
        }
        private string hash;
        public string Hash {
            get {
                return hash;
            }
            set {
                hash = value;
            }
        }

        /// <summary>
        /// Joins the attributes into one string, with Kind as its integer and only the file-name
        /// part of FilePath. It returns the base64 SHA-1 of that string's ASCII bytes, which is
        /// always 28 characters. Characters outside ASCII become '?' before hashing, and a null
        /// Owner or Hash joins as empty.
        /// </summary>
        public string ComputeIdentifier() {
            object[] parts = new object[] { 
                Resources.StringLookup.Get("", 1964755094  /* "Creator=\"" */ ), 
                this.Owner, 
                Resources.StringLookup.Get("", 39246974  /* "\" Size=\"" */ ), 
                this.Size, 
                Resources.StringLookup.Get("", 1837392966  /* "\" Type=\"" */ ), 
                (int) this.Kind, 
                Resources.StringLookup.Get("", 927733946  /* "\" Location=\"" */ ), 
                Path.GetFileName(this.FilePath), 
                Resources.StringLookup.Get("", 1104006790  /* "\" Friendly=\"" */ ), 
                this.Hash
             };
            string text = string.Concat(parts);
            SHA1 sha1 = new SHA1Managed();
            return Convert.ToBase64String(sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(text)));
        }

        /// <summary>
        /// The setter calls Parse(value) with encoded false.
        /// </summary>
        public string EncodedContext {
            get {
                return EncodeContext();
            }
            set {
                this.Parse(value);
            }
        }

        /// <summary>
        /// Each read rebuilds the descriptor, so each read reopens and rereads the file at
        /// FilePath.
        /// </summary>
        public string Context {
            get {
                return BuildContext();
            }
        }

        /// <summary>
        /// LoadFileHash must run first. It replaces Size and Hash with the file's real length and
        /// digest, and ComputeIdentifier then hashes those fresh values, so any Size or Hash a
        /// caller set is overwritten. A missing file makes the FileStream throw.
        /// </summary>
        protected virtual string BuildContext() {
            this.LoadFileHash();

            object[] parts = new object[] { 
                Resources.StringLookup.Get("", 392365450  /* "<msnobj Creator=\"" */ ), 
                this.Owner, 
                Resources.StringLookup.Get("", 1551481542  /* "\" Size=\"" */ ), 
                this.Size, 
                Resources.StringLookup.Get("", 178987388  /* "\" Type=\"" */ ), 
                (int) this.Kind, 
                Resources.StringLookup.Get("", 777483069  /* "\" Location=\"" */ ), 
                Path.GetFileName(this.FilePath), 
                Resources.StringLookup.Get("", 94807875  /* "\" Friendly=\"" */ ), 
                this.Hash, 
                Resources.StringLookup.Get("", 1992480676  /* "\" SHA1C=\"" */ ), 
                this.ComputeIdentifier(), 
                Resources.StringLookup.Get("", 2063345433  /* "\"/>" */ ) };

            return string.Concat(parts);
        }
         protected virtual string EncodeContext() {
            return TextCodec.Encode(this.BuildContext(), System.Text.Encoding.Default).Replace(
				Resources.StringLookup.Get("", 1122004179  /* "\">" */ ), 
				Resources.StringLookup.Get("", 1578078278  /* "?" */ ));
        }
        /// <summary>
        /// Matches "Name: value" pairs whose value runs to the next '&lt;' or line break. \W
        /// consumes exactly one non-word character after the colon.
        /// </summary>
        private static Regex HeaderPattern = new Regex(Resources.StringLookup.Get("", 2084820710  /* "([A-Za-z]+):\\W([^<\n\r]*)" */ ));
        /// <summary>
        /// Seeks to the start first because a stream just written, as in LoadFileHash, sits at its
        /// end. Reading from there would leave the buffer zero-filled and hash the wrong bytes. The
        /// length is cast to int, so a stream over int.MaxValue bytes does not fit.
        /// </summary>
        protected string ComputeSha1Base64(System.IO.Stream stream) {
            stream.Seek((long) 0L, SeekOrigin.Begin);
            byte[] data = new byte[(int) stream.Length];
            stream.Read(data, 0, (int) stream.Length);
            HashAlgorithm sha1 = new SHA1Managed();
            byte[] digest = sha1.ComputeHash(data);
            return System.Convert.ToBase64String(digest);
        }
        private void LoadFileHash() {
            System.IO.Stream buffer = new System.IO.MemoryStream();
            // Copies the file into memory in 512-byte chunks. FileShare.ReadWrite lets the file be
            // read while it is open for writing elsewhere.
            byte[] chunk = new byte[0x200];
            using (System.IO.Stream fileStream = new System.IO.FileStream( this.FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) {
                int read; 
                while ((read = fileStream.Read(chunk, 0, 0x200)) >0 ) {
                    buffer.Write(chunk, 0, read);
                }
            }
            // Size is the byte count actually read, so an empty file gives 0 and the SHA-1 of no
            // bytes.
            this.size = (int) buffer.Length;
            this.hash = this.ComputeSha1Base64(buffer);
        }
    }

    public class P2PMessage : MessageBase {
        // methods
        public override string Describe() {
            // Each line formats one field, passing its invariant-culture string and its raw value
            // as the two format arguments.
            string[] lines = new string[] { 
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 666712205), this.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture), this.SessionId),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 509076290  /* ",\r\n\t_m_Identifier\t\t\t:" */ ), this.Identifier.ToString(System.Globalization.CultureInfo.InvariantCulture), this.Identifier),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 1624814517  /* ",\r\n\t_m_iDataOffset\t\t\t:" */ ), this.DataOffset.ToString(System.Globalization.CultureInfo.InvariantCulture), this.DataOffset),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 119525083  /* ",\r\n\t_m_TotalDataSize\t\t\t:" */ ), this.TotalDataSize.ToString(System.Globalization.CultureInfo.InvariantCulture), this.TotalDataSize),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 871238635  /* ",\r\n\t_m_iMessageSize\t\t\t:" */ ), this.MessageSize.ToString(System.Globalization.CultureInfo.InvariantCulture), this.MessageSize),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 171882397  /* ",\r\n\t_m_Flags\t\t\t\t:" */ ), this.Flags.ToString(System.Globalization.CultureInfo.InvariantCulture), this.Flags),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 775821712  /* ",\r\n\t_m_AckSessionId\t\t\t:" */ ), this.AckSessionId.ToString(System.Globalization.CultureInfo.InvariantCulture), this.AckSessionId),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 974747754  /* ",\r\n\t_m_AckUniqueId\t\t\t:" */ ), this.AckUniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture), this.AckUniqueId),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 503562296  /* ",\r\n\t_m_AckDataSize\t\t\t:" */ ), this.AckDataSize.ToString(System.Globalization.CultureInfo.InvariantCulture), this.AckDataSize),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.StringLookup.Get("", 2053475154), this.Footer.ToString(System.Globalization.CultureInfo.InvariantCulture), this.Footer)
             };
            return Resources.StringLookup.Get("", 260880795  /* "SLP as follows;\r\n" */ ) + string.Concat(lines);
        }

        // constructors
        public P2PMessage() {
        }

        /// <summary>
        /// Copies each header field and the payload from a parsed MessageData, with no size checks.
        /// </summary>
        public P2PMessage(MessageData message) {
            SessionId = message.SessionId;
            Identifier = message.Identifier;
            DataOffset = message.DataOffset;
            TotalDataSize = message.TotalDataSize;
            MessageSize = message.MessageSize;
            Flags = message.Flags;
            AckSessionId = message.AckSessionId;
            AckUniqueId = message.AckUniqueId;
            AckDataSize = message.AckDataSize;
            Reserved = message.Reserved;
            Payload = message.Payload;
        }

        public override byte[] Serialize() {
            byte[] data = this.GetPayload();
			// A null payload is written as empty, which gives MessageSize 0.
			if (data == null) {
				data = new byte[0];
			}

			MessageSize = (uint) data.Length;
            // A zero total is replaced by this chunk's own size, so a lone message describes
            // itself as complete.
            if (TotalDataSize == 0) {
                TotalDataSize = MessageSize;
            }
            // The buffer holds a 4-byte length prefix, a 48-byte header and the payload, and the
            // prefix value is 48 + MessageSize. For example, a 100-byte payload gives a prefix of
            // 148 and a 152-byte result. The stream has a fixed size, so a write past that length
            // would throw.
            System.IO.MemoryStream stream = new System.IO.MemoryStream(new byte[52 + MessageSize], true);
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);

            if (System.BitConverter.IsLittleEndian) {
                writer.Write(48u + MessageSize);
                writer.Write(SessionId);
                writer.Write(Identifier);
                writer.Write(DataOffset);
                writer.Write(TotalDataSize);
                writer.Write(MessageSize);
                writer.Write(Flags);
                writer.Write(AckSessionId);
                writer.Write(AckUniqueId);
                writer.Write(AckDataSize);
            } else {
                writer.Write(this.SwapBytes(48u + this.MessageSize));
                writer.Write(this.SwapBytes(this.SessionId));
                writer.Write(this.SwapBytes(this.Identifier));
                writer.Write(this.SwapBytes(this.DataOffset));
                writer.Write(this.SwapBytes(this.TotalDataSize));
                writer.Write(this.SwapBytes(this.MessageSize));
                writer.Write(this.SwapBytes(this.Flags));
                writer.Write(this.SwapBytes(this.AckSessionId));
                writer.Write(this.SwapBytes(this.AckUniqueId));
                writer.Write(this.SwapBytes(this.AckDataSize));
            }
            writer.Write(data);
            writer.Close();
            stream.Close();
            // ToArray still works on a closed MemoryStream and returns the whole fixed buffer.
            return stream.ToArray();
        }

        /// <summary>
        /// Expects the bytes to begin at SessionId with no length prefix, so Serialize output needs
        /// its first 4 bytes removed first. The header is 48 bytes (4+4+8+8+4+4+4+4+8). A shorter
        /// array makes the BinaryReader throw EndOfStreamException.
        /// </summary>
        public override void Deserialize(byte[] data) {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);

            if (System.BitConverter.IsLittleEndian) {
                SessionId = reader.ReadUInt32();
                Identifier = reader.ReadUInt32();
                DataOffset = reader.ReadUInt64();
                TotalDataSize = reader.ReadUInt64();
                MessageSize = reader.ReadUInt32();
                Flags = reader.ReadUInt32();
                AckSessionId = reader.ReadUInt32();
                AckUniqueId = reader.ReadUInt32();
                AckDataSize = reader.ReadUInt64();
            } else {
                SessionId = this.SwapBytes(reader.ReadUInt32());
                Identifier = this.SwapBytes(reader.ReadUInt32());
                DataOffset = this.SwapBytes(reader.ReadUInt64());
                TotalDataSize = this.SwapBytes(reader.ReadUInt64());
                MessageSize = this.SwapBytes(reader.ReadUInt32());
                Flags = this.SwapBytes(reader.ReadUInt32());
                AckSessionId = this.SwapBytes(reader.ReadUInt32());
                AckUniqueId = this.SwapBytes(reader.ReadUInt32());
                AckDataSize = this.SwapBytes(reader.ReadUInt64());
            }

            // Rejects a MessageSize larger than the bytes left after the header. Extra trailing
            // bytes are allowed and left unread: with 14 bytes left and MessageSize 10, it reads
            // 10 and ignores 4.
            long remaining = stream.Length - stream.Position;
            if (MessageSize > remaining) {
                reader.Close();
                stream.Close();
                throw new System.IO.EndOfStreamException();
            }

            Payload = new byte[MessageSize];
            stream.Read(Payload, 0, (int) MessageSize);
            
            reader.Close();
            stream.Close();
        }
    }
}
