/*
 * Holds the client's shared lookups: the action and user-state enums, in-memory caches of friend
 * and room names by id, and per-account storage of friend and room chat logs, per-room time
 * strings and pending requests. Everything stored goes through PlayerPrefs as strings, with chat
 * logs and requests kept as JSON text, under keys built by Key. Client.userData must therefore
 * hold the signed-in user's id before any of those calls. Siderbar fills the friend-name cache
 * through Setname.
 */
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class Const
{
    public enum Act
    {
        /// <summary>
        /// Members are numbered from 0 in declared order, so ACT_SIGNUP is 0 and ACT_DELROOM is 23,
        /// and inserting a member renumbers every one after it.
        /// </summary>
        ACT_SIGNUP, ACT_SIGNIN, ACT_CHATF, ACT_ACKSIGNUP, ACT_ACKSIGNIN, ACT_ADDFA, ACT_ADDFB, ACT_REMOVEF,
        ACT_ACKADDFA, ACT_CHATR, ACT_ONLINECNT, ACT_FRISTATE, ACT_GETLOG, ACT_GETNAME, ACT_GETRNAME, ACT_GETMEMBER,
        ACT_GETSTATUS, ACT_ADDRA, ACT_ADDRB, ACT_ACKADDRA, ACT_ADDFAID, ACT_CREATER, ACT_REMOVEM, ACT_DELROOM
    }

    public enum UserState
    {
        OFFLINE,
        ONLINE
    }

    //background of a list item that is not selected
    public static Color messageColor = new Color(1, 1, 1);

    static Dictionary<int, string> names = new Dictionary<int, string>();
    static Dictionary<int, string> roomnames = new Dictionary<int, string>();

    public static string Getname(int id)
    {
        // An id that was never set gives the empty string rather than throwing.
        return names.ContainsKey(id) ? names[id] : "";
    }

    public static void Setname(int id, string name)
    {
        names[id] = name;
    }

    public static string GetRoomname(int id)
    {
        return roomnames.ContainsKey(id) ? roomnames[id] : "";
    }

    public static void SetRoomname(int id, string name)
    {
        roomnames[id] = name;
    }

    //kept for the signed-in user
    static string Key(string what, int id)
    {
        // For user 7 and friend 12 this gives "7.friendlog.12", so each account on the machine
        // keeps its own entries.
        return Client.userData["id"].ToString() + "." + what + "." + id.ToString();
    }

    public static JsonData GetFriendChatLogByID(int id)
    {
        // With nothing stored, the default "[]" parses to an empty array.
        return JsonMapper.ToObject(PlayerPrefs.GetString(Key("friendlog", id), "[]"));
    }

    public static void SetFriendChatLogByID(int id, JsonData log)
    {
        PlayerPrefs.SetString(Key("friendlog", id), log.ToJson());
    }

    public static JsonData GetRoomChatLogByID(int id)
    {
        return JsonMapper.ToObject(PlayerPrefs.GetString(Key("roomlog", id), "[]"));
    }

    public static void SetRoomChatLogByID(int id, JsonData log)
    {
        PlayerPrefs.SetString(Key("roomlog", id), log.ToJson());
    }

    public static string GetRoomLastTime(int rid)
    {
        // A room with no stored time gives "0".
        return PlayerPrefs.GetString(Key("roomtime", rid), "0");
    }

    public static void SetRoomLastTime(int rid, string time)
    {
        PlayerPrefs.SetString(Key("roomtime", rid), time);
    }

    //{"fri": {uid: name}, "room": [[uid, rid], ...]}
    public static JsonData GetRequest()
    {
        // Uses the fixed id 0, so each user has a single request record, and an empty one is
        // returned when nothing is stored.
        return JsonMapper.ToObject(PlayerPrefs.GetString(Key("request", 0), "{\"fri\": {}, \"room\": []}"));
    }

    public static void SetRequest(JsonData json)
    {
        PlayerPrefs.SetString(Key("request", 0), json.ToJson());
    }
}
