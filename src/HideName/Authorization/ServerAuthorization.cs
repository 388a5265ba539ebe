/*
 * Decides whether a connection is a server admin and turns peers and the local user into Steam
 * account strings. Administrator reads only the server's own admin list through a reflected
 * IsAdmin. Account and LocalAccount reject non-Steam identities and pass the account through
 * PlayerDatabase.ValidateIdentity before returning it.
 */
using System;
using System.Globalization;
using System.Reflection;
using HideName.Domain;
using HideName.Persistence;
using HarmonyLib;

namespace HideName.Authorization;

// Valheim admin list plus host check only. Never read client-authored state.
internal static class ServerAuthorization
{
    /// <summary>
    /// Null when the method can't be found, and then no remote peer is ever treated as an admin.
    /// </summary>
    private static readonly MethodInfo IsAdmin = AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) });

    public static bool Administrator(ZNet net, ZNetPeer peer, bool local)
    {
        if (net == null || !net.IsServer()) return false;
        if (local) return net.LocalPlayerIsAdminOrHost();
        // A remote peer counts only once it is ready and connected over a Steam socket, whose host
        // name is the account looked up in the admin list.
        if (peer == null || !peer.IsReady() || !(peer.m_socket is ZSteamSocket) || !peer.m_socket.IsConnected() || IsAdmin == null) return false;
        return (bool)IsAdmin.Invoke(net, new object[] { peer.m_socket.GetHostName() });
    }

    public static string Account(ZNetPeer peer)
    {
        if (!(peer.m_socket is ZSteamSocket)) throw new UnauthorizedAccessException("HideName supports Steam transport only; crossplay is unsupported.");
        var account = peer.m_socket.GetHostName();
        ValidateAccount(account);
        return account;
    }

    public static string LocalAccount()
    {
        var user = UserInfo.GetLocalUser();
        // The id must parse as an unsigned 64-bit number and is formatted with the invariant
        // culture, so it comes out as plain decimal digits.
        if (user == null || user.UserId.m_platform != "Steam" || !user.UserId.TryParseAsUInt64(out var value)) throw new UnauthorizedAccessException("Host must use a Steam identity.");
        var account = value.ToString(CultureInfo.InvariantCulture);
        ValidateAccount(account);
        return account;
    }

    private static void ValidateAccount(string account) => PlayerDatabase.ValidateIdentity(new PlayerRecord { Account = account, Character = 1L });
}
