/*
 * Plain data holders that pair a peer and its networked object with the identity and appearance
 * applied to it.
 */
using HideName.Domain;

namespace HideName.Identity;

internal sealed class LiveCharacter
{
    public long PeerId;
    public ZDOID ObjectId;
    public ZDO Zdo;
    public PlayerRecord Identity;
    public Appearance Appearance;
}

internal sealed class Projection
{
    public long PeerId;
    public ZDOID ObjectId;
    public Appearance Appearance;
}
