/*
 * Defines the enums and delegates shared by the P2P code. MSNP2PSessionMode pairs avatar or file
 * with sender or receiver, and MSNP2PSessionStatus numbers session steps 0 to 15. MsnObjectKind
 * values are written as integers into the msnobj Type attribute and hashed into SHA1C, so changing
 * them changes every identifier. The start delegate's ref bool lets a handler set a flag the
 * raiser can read.
 */
using System.Web;
using System.Drawing.Imaging;

namespace Synoren.IM.MSN
{
    public enum MSNP2PSessionMode {
        p2psmAvatarSender = 0,
        p2psmAvatarReceiver = 1,
        p2psmFileSender = 2,
        p2psmFileReceiver = 3
    }

    public enum MSNP2PSessionStatus {
        p2pfsssSenderInvite = 0,
        p2pfsssReceiverBaseID = 1,
        p2pfsssReceiver200OKAck = 2,
        p2pfsssData = 3,
        p2pfsssWaitDataAck = 4,
        p2pfsssDataAck = 5,
        p2passsReceiverInvite = 6,
        p2passsData = 7,
        p2pfrssSenderInvite = 8,
        p2pfrssReceiver200OK = 9,
        p2parssReceiverInvite = 10,
        p2pssInviteDC = 11,
        p2pssEnd = 12,
        pspssData = 13,
        p2pssBye = 14,
        pspss200OK = 15
    }
    public enum MsnObjectKind {
        None = 0,
        Picture = 0x02,
        Emoticon = 0x03,
        Sound = 0x05
    }

    public delegate void OnP2PSessionStartEventHandleEventHandle(object sender, MSNChatSession chatSession, MSNP2PSession p2pSession, ref bool start);
    public delegate void OnP2PSessionEventHandleEventHandle(object sender, MSNChatSession chatSession, MSNP2PSession p2pSession);
}
