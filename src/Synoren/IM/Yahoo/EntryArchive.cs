/*
 * Builds and parses a message framed as a 20-byte header followed by a body of label/payload
 * entries, where each label and each payload is ended by the byte pair 0xC0 0x80. For output,
 * callers set the header fields, add entries with AddEntry, then call ToBytes. For input, TryRead
 * fills the same fields and appends decoded entries to Entries, which GetEntryData searches by
 * label. Header integers are read by reversing each field's bytes before BitConverter, so they are
 * taken as big-endian on a little-endian machine.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;

namespace Synoren.IM.Yahoo
{
	/// <summary>
	/// Packet made of a binary header and a list of labelled entries.
	/// </summary>
	internal class EntryArchive {
		private const int DefaultVersion = 16;
		/// <summary>
		/// Written as two bytes after every label and every payload; UnpackEntries recognises it as
		/// the byte 0xC0 followed by 0x80.
		/// </summary>
		private const int KeyValSeparator = 0xC080;
		public int Version;

		/// <summary>
		/// Set only by TryRead from the header; ToBytes writes the real body length instead.
		/// </summary>
		public int PayloadLength;

		public int Service;

		public int Status;

		public int SessionId;
	    public System.Collections.ArrayList Entries = new System.Collections.ArrayList();

        public EntryArchive() {
			Version = DefaultVersion;
		}
    
        /// <summary>
        /// Returns the payload of the first entry whose label matches exactly, or null if none
        /// does; the stored array itself is returned, so changing it changes the entry.
        /// </summary>
        public byte[] GetEntryData(string strkey) 
		{
			foreach(Object o in Entries)
			{
				if (((YahooPacket)o).Label == strkey)
					return ((YahooPacket)o).Payload;
			}
			return null;
        }

        public void AddEntry(string strkey, byte[] vec) 
		{
			YahooPacket nv = new YahooPacket();
			nv.Label = strkey;
			nv.Payload = new byte[vec.Length];
			// The payload is copied, so later changes to vec do not reach the entry.
			Array.Copy(vec,0,nv.Payload,0,vec.Length);
            Entries.Add(nv);
        }

		public byte[] ToBytes()
		{
			MemoryStream pktdata = new MemoryStream();
			foreach(Object o in Entries)
			{
				YahooPacket nv = (YahooPacket)o;
				byte[] tstr = Encoding.Default.GetBytes(nv.Label);
				pktdata.Write(tstr, 0, tstr.Length);
				pktdata.Write(ProtocolUtilities.IntToBytes(EntryArchive.KeyValSeparator, 2), 0, 2);
				pktdata.Write(nv.Payload, 0, nv.Payload.Length);
				pktdata.Write(ProtocolUtilities.IntToBytes(EntryArchive.KeyValSeparator, 2), 0, 2);
			}


			//pack header
			MemoryStream pkt = new MemoryStream();
			byte[] tmpbuf = new byte[4];
			byte[] tmpdata = new byte[2];
			// The magic is written as the string table gives it (four bytes).
			tmpbuf = Encoding.Default.GetBytes(Resources.StringTable._d574bb1a8f3e9cbc("", 1485056987));
			pkt.Write(tmpbuf, 0, tmpbuf.Length);
			tmpdata = ProtocolUtilities.IntToBytes(Version, 2);
			pkt.Write(tmpdata, 0, 2);
			// The length field counts only the body built above, not the header bytes.
			tmpbuf = ProtocolUtilities.IntToBytes((int)pktdata.Length, 4);
			pkt.Write(tmpbuf, 0, 4);
			tmpdata = ProtocolUtilities.IntToBytes(Service, 2);
			pkt.Write(tmpdata, 0, 2);
			tmpbuf = ProtocolUtilities.IntToBytes(Status, 4);
			pkt.Write(tmpbuf, 0, 4);
			tmpbuf = ProtocolUtilities.IntToBytes(SessionId, 4);
			pkt.Write(tmpbuf, 0, 4);

			//end header
			pktdata.Position=0;
			pkt.Write(pktdata.ToArray(), 0, (int)pktdata.Length);
			return pkt.ToArray();
		}
	    
		public bool TryRead(MemoryStream ins) 
		{
			// 20 is the header size: 4 magic, 2 version, 4 length, 2 service, 4 status and 4
			// session bytes.
			if((ins.Length - ins.Position) >= 20) 
			{
				byte[] magic = new byte[4];
				ins.Read(magic, 0, 4);
				if(Encoding.Default.GetString(magic,0,4) == Resources.StringTable._d574bb1a8f3e9cbc("",744073570)) 
				{
					byte[] buf = new byte[2];
					byte[] tmpbuf = new byte[4];
					ins.Read(buf, 0, 2); Array.Reverse(buf);		
		            Version = BitConverter.ToInt16(buf,0);
		            ins.Read(tmpbuf, 0, 4);
					if(tmpbuf[1] == 1)
					{
						tmpbuf[1]=0;
					}
					Array.Reverse(tmpbuf);
                    // Only the low two bytes of the length field are kept; wire bytes 00 01 00 2A
                    // give 42.
                    PayloadLength = BitConverter.ToInt32(tmpbuf,0) & 0x0000FFFF;
                    ins.Read(buf, 0, 2); Array.Reverse(buf);
                    Service = BitConverter.ToInt16(buf,0);
                    ins.Read(tmpbuf, 0, 4); Array.Reverse(tmpbuf);
                    Status = BitConverter.ToInt32(tmpbuf,0);
		            ins.Read(tmpbuf, 0, 4); Array.Reverse(tmpbuf);
                    SessionId = BitConverter.ToInt32(tmpbuf,0);
                    byte[] pkt = new byte[PayloadLength];
                    if(ins.Length - ins.Position >= PayloadLength) 
					{
                        ins.Read(pkt, 0, PayloadLength);
		                // Entries are appended, so a second read into the same instance keeps the
		                // earlier entries.
		                UnpackEntries(pkt, Entries);
                        return true;
                    } 
					else 
					{
                        // Rewinds over the header so a later call, once more data has arrived, can
                        // read the whole packet again; the header fields stay overwritten until
                        // then.
                        ins.Seek(-20, System.IO.SeekOrigin.Current);
						return false;
                    }
				}
				else
					return false;
				
			} 
			else 
			{
                return false;
            }
	    }
	    
	    private void UnpackEntries(byte[] pkt, System.Collections.ArrayList entries) 
		{
			bool have_key = false;
			YahooPacket entry = null;
			int ind = 0;
			MemoryStream tmp = new MemoryStream();
			// Each separator alternately ends a label and a payload, so '1' C0 80 'ab' C0 80
			// yields one entry labelled '1' with payload 'ab'. Bytes after the last separator,
			// including a label with no payload, are dropped.
			while(ind < (pkt.Length-1))
			{
			    if(pkt[ind] == 0xc0 && pkt[ind + 1] == 0x80) 
				{
					if(have_key) 
					{
						entry.Payload = tmp.ToArray();
		                entries.Add(entry);
						have_key=false;
					}
					else
					{
						entry = new YahooPacket();
						entry.Label = Encoding.Default.GetString(tmp.ToArray(), 0, tmp.ToArray().Length);
						have_key=true;
					}
					tmp = new MemoryStream();
					ind+=2;
					continue;
				} 
		        tmp.WriteByte(pkt[ind]);
                ind++;
			} 
		}
	}
}
