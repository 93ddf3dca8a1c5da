using System;
using System.Text;

namespace Synoren.IM.MSN
{
    /// <summary>
    /// Base of the messages exchanged with the MSN servers: a message turns into bytes and is read
    /// back from them, and may carry another message (InnerMessage) or raw content (InnerBody)
    /// after its own header.
    /// </summary>
    public abstract class NetworkMessage
    {
        public NetworkMessage InnerMessage;

        public byte[] InnerBody;

        public virtual void PrepareMessage()
        {
            if (InnerMessage != null)
            {
                InnerMessage.PrepareMessage();
            }
        }

        public abstract byte[] GetBytes();

        public abstract void ParseBytes(byte[] data);

        public virtual string ToDebugString()
        {
            return Encoding.UTF8.GetString(GetBytes());
        }

        protected byte[] AppendArray(byte[] first, byte[] second)
        {
            return Global.ArrayCat(first, second);
        }
    }
}
