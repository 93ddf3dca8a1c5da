namespace Synoren.IM {
namespace MSN {
/// <summary>
/// p2pAvatarSender is 0 and so the default; there is no None member.
/// </summary>
public enum MSNP2PSessionMode {p2pAvatarSender,
p2pAvatarReceiver,
p2pFileSender,
p2pFileReceiver
}
}//namespace: MSN
}//namespace: Synoren.IM
