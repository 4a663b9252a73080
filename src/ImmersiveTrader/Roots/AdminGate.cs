using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots;

/// <summary>
/// The admin-only console commands of the roots tree.
/// The server and the host of a listen game are admins. A client asks the
/// server over RPC, which checks its adminlist.txt and the admin.txt in its
/// save folder and config folder.
/// </summary>
internal static class AdminGate
{
    private static CustomRPC rpc;
    /// <summary>
    /// Starting at -1000 makes both the 60 second answer window and the 3 second ask gap count as
    /// expired at startup.
    /// </summary>
    private static float answered = -1000f;
    private static float asked = -1000f;
    private static bool? answer;
    /// <summary>
    /// Remembers which ZNet the cached answer belongs to, so a new session never reuses an old
    /// answer.
    /// </summary>
    private static ZNet owner;
    private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
    private static readonly MethodInfo ListContainsId = AccessTools.Method(typeof(ZNet), "ListContainsId");

    internal static void Init()
    {
        rpc = NetworkManager.Instance.AddRPC("IT_RootsAdminCheck", OnServer, OnClient);
    }

    // The trailing digits of an id or a host name, so that prefixed forms of
    // one id compare equal.
    private static string Digits(string text)
    {
        text = (text ?? "").Trim();
        int end = text.Length;
        int start = end;
        // Walks back over the trailing digits only; text with no trailing digit gives an empty
        // string.
        while (start > 0 && char.IsDigit(text[start - 1]))
        {
            start--;
        }
        return text.Substring(start, end - start);
    }

    // admin.txt in the save folder and in the BepInEx config folder.
    private static IEnumerable<string> Files()
    {
        string folder = null;
        try
        {
            // A failure to find the save path only skips that file.
            folder = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
        }
        catch (Exception)
        {
        }
        if (!string.IsNullOrEmpty(folder))
        {
            yield return Path.Combine(folder, "admin.txt");
        }
        yield return Path.Combine(Paths.ConfigPath, "admin.txt");
    }

    private static HashSet<string> Ids()
    {
        var ids = new HashSet<string>();
        foreach (string file in Files())
        {
            try
            {
                if (!File.Exists(file))
                {
                    continue;
                }
                foreach (string line in File.ReadAllLines(file))
                {
                    string text = line.Trim();
                    // Blank lines and lines that start with "#" are skipped; lines that have no
                    // trailing digits add nothing.
                    if (text.Length == 0 || text.StartsWith("#"))
                    {
                        continue;
                    }
                    string id = Digits(text);
                    if (id.Length > 0)
                    {
                        ids.Add(id);
                    }
                }
            }
            catch (Exception ex)
            {
                RootsModule.Log("admin.txt could not be read: " + ex.Message);
            }
        }
        return ids;
    }

    // Valheim's own adminlist.txt, through its private ListContainsId.
    private static bool InAdminList(string host)
    {
        try
        {
            object list = AdminListField?.GetValue(ZNet.instance);
            return list != null && ListContainsId != null && (bool)ListContainsId.Invoke(ZNet.instance, new object[] { list, host });
        }
        catch (Exception ex)
        {
            RootsModule.Log("adminlist.txt check failed: " + ex.Message);
            return false;
        }
    }

    private static IEnumerator OnServer(long sender, ZPackage pkg)
    {
        ZNetPeer peer = ZNet.instance?.GetPeer(sender);
        string host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
        // An unknown peer, or one with no host name, is always refused.
        bool ok = host != null && (InAdminList(host) || Ids().Contains(Digits(host)));
        var reply = new ZPackage();
        reply.Write(ok);
        rpc.SendPackage(sender, reply);
        yield break;
    }

    private static IEnumerator OnClient(long sender, ZPackage pkg)
    {
        answer = pkg.ReadBool();
        // The answer counts for 60 seconds after it arrives.
        answered = Time.time;
        yield break;
    }

    internal static bool Allowed(Terminal terminal)
    {
        if (ZNet.instance == null)
        {
            terminal.AddString("Enter a world first.");
            return false;
        }
        if (owner != ZNet.instance)
        {
            owner = ZNet.instance;
            answer = null;
        }
        // The dedicated server and the host of a listen game (who is an admin
        // himself) need no one's permission.
        if (ZNet.instance.IsServer())
        {
            return true;
        }
        if (answer == true && Time.time - answered < 60f)
        {
            return true;
        }
        // At most one request every 3 seconds, so repeated commands do not flood the server.
        if (Time.time - asked > 3f && ZNet.instance.GetServerPeer() != null)
        {
            asked = Time.time;
            rpc.SendPackage(ZNet.instance.GetServerPeer().m_uid, new ZPackage());
        }
        terminal.AddString(answer == false && Time.time - answered < 60f
            ? "Only admins listed in the server's adminlist.txt may use these commands."
            : "Checking the admin list... try again in a second.");
        return false;
    }
}
