/*
 * Keeps one persistent TCP connection to the chat server and turns the server's messages into UI
 * updates. Start creates the connection and a background receive thread only for the first
 * instance, and later copies destroy themselves. The receive thread reads framed JSON messages and
 * queues them under a lock. Update on the main thread then takes one queued message per frame and
 * dispatches it by its act code to handlers that edit userData, the Const caches and the sidebar,
 * chat view and search bar singletons. Outgoing requests go through WriteMessage, and both
 * directions set isConnect, which ConAlert watches.
 */
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;

public class Client : MonoBehaviour
{
    /// <summary>
    /// Shared across scenes; a non-null value means the persistent instance already exists, and
    /// Start uses that to drop duplicates.
    /// </summary>
    public static TcpClient client;
    public static bool isSignin;
    /// <summary>
    /// A failed write or a closed read sets this false, and any successful one sets it true. Update
    /// restarts the receive thread only while it is true, and ConAlert shows its reconnect box
    /// while it is false.
    /// </summary>
    public static bool isConnect;
    public static EventSystem es;
    /// <summary>
    /// Holds the sign-in reply, which ACKSignin extends and the add/remove handlers edit. friList
    /// and roomList map id strings to names, and memberList maps a room id string to an array of
    /// [id, name] pairs.
    /// </summary>
    public static JsonData userData;
    /// <summary>
    /// Carries messages from the receive thread to the main thread; every access is made under
    /// taskpoollock.
    /// </summary>
    static Queue<JsonData> taskpool;
    static object taskpoollock = new object();

    Thread recvThread;

    void Start()
    {
        es = EventSystem.current;
        if (client == null)
        {
            // Only the first instance survives scene loads, and it owns the connection and the
            // receive thread.
            DontDestroyOnLoad(gameObject);
            taskpool = new Queue<JsonData>();
            isSignin = false;
            // The host comes from the CHAT_SERVER_HOST environment variable when it is set,
            // otherwise from a fixed fallback.
            client = new TcpClient(Environment.GetEnvironmentVariable("CHAT_SERVER_HOST") ?? "203.0.113.10", 8011);
            recvThread = new Thread(() => { MainReceive(); });
            // If the first connect fails, the thread stays unstarted until a later success sets
            // isConnect and Update starts a new one.
            isConnect = client.Connect();
            if (isConnect)
                recvThread.Start();
        }
        else
        {
            Destroy(gameObject);
        }
        // When the stored version string differs from the one in code, every saved preference is
        // wiped, including the remembered account and password that Signin reads.
        if (PlayerPrefs.GetString("version", "") != "1.01")
        {
            PlayerPrefs.DeleteAll();
            PlayerPrefs.SetString("version", "1.01");
        }
    }

    private void Update()
    {
        if (isConnect)
        {
            // Restarts reception after the thread has exited on a closed read, or when it never
            // started, once isConnect is true again.
            if (!recvThread.IsAlive)
            {
                recvThread = new Thread(() => { MainReceive(); });
                recvThread.Start();
            }
        }


        // At most one queued message is handled per frame.
        DealTask();
    }
    void DealTask()
    {
        JsonData json;
        // GetTask returns null when the queue is empty, and nothing is dispatched that frame.
        if ((json = GetTask()) != null)
        {
            // The act field is read as an int and cast to Const.Act; values with no case fall to
            // default and are dropped.
            switch ((Const.Act)(int)json["act"])
            {
                case Const.Act.ACT_CHATF:
                    RecvMessageByFriend(ref json);
                    break;
                case Const.Act.ACT_ACKSIGNUP:
                    ACKSignup(ref json);
                    break;
                case Const.Act.ACT_ACKSIGNIN:
                    ACKSignin(ref json);
                    break;
                case Const.Act.ACT_ADDFA:
                    AddFriendA(ref json);
                    break;
                case Const.Act.ACT_ADDFB:
                    AddFriendB(ref json);
                    break;
                case Const.Act.ACT_ACKADDFA:
                    AckAddFriendA(ref json);
                    break;
                case Const.Act.ACT_REMOVEF:
                    RemoveFriend(ref json);
                    break;
                case Const.Act.ACT_ADDRA:
                    AddRoomA(ref json);
                    break;
                case Const.Act.ACT_ACKADDRA:
                    AckAddRoomA(ref json);
                    break;
                case Const.Act.ACT_ADDRB:
                    AddRoomB(ref json);
                    break;
                case Const.Act.ACT_REMOVEM:
                    RemoveMember(ref json);
                    break;
                case Const.Act.ACT_CHATR:
                    RecvMessageByRoom(ref json);
                    break;
                case Const.Act.ACT_ONLINECNT:
                    Siderbar.self.SetOnlineCnt((int)json["cnt"]);
                    break;
                case Const.Act.ACT_FRISTATE:
                    // State updates for ids with no sidebar friend item are ignored.
                    if (Siderbar.self.friends.ContainsKey((int)json["id"]))
                        Siderbar.self.friends[(int)json["id"]].SetFriState((Const.UserState)(int)json["state"]);
                    break;
                case Const.Act.ACT_GETLOG:
                    GetChatLog(ref json);
                    break;
                case Const.Act.ACT_GETNAME:
                    Const.Setname((int)json["id"], json["name"].ToString());
                    break;
                case Const.Act.ACT_GETRNAME:
                    Const.SetRoomname((int)json["id"], json["name"].ToString());
                    break;
                case Const.Act.ACT_GETMEMBER:
                    // The member array is stored under the room id string before ChatView reads it
                    // back through LoadMembers.
                    userData["memberList"][json["id"].ToString()] = json["members"];
                    ChatView.self.LoadMembers((int)json["id"]);
                    break;
                case Const.Act.ACT_GETSTATUS:
                    InformationBox.self.SetStatus(ref json);
                    break;
                case Const.Act.ACT_CREATER:
                    CreateRoom(ref json);
                    break;
                case Const.Act.ACT_DELROOM:
                    DelRoom(ref json);
                    break;
                default:
                    break;
            }
        }
    }


    /// <summary>
    /// Requests a room's log starting at the given timestamp; the reply returns as ACT_GETLOG and
    /// is handled by GetChatLog.
    /// </summary>
    void QuestChatLog(int id, string timestamp)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETLOG;
        json["id"] = id;
        json["starttime"] = timestamp;
        WriteMessage(json.ToJson());
    }

    /// <summary>
    /// On success, adopts the reply as userData, fills in defaults, asks for each room's log since
    /// its recorded time, and then switches scenes.
    /// </summary>
    void ACKSignin(ref JsonData json)
    {
        if ((bool)json["state"])
        {
            userData = json;
            // A null list from the server is replaced by an empty object, so later handlers can
            // add and remove keys.
            if (userData["friList"] == null)
                userData["friList"] = JsonMapper.ToObject("{}");
            if (userData["roomList"] == null)
                userData["roomList"] = JsonMapper.ToObject("{}");

            // Room 0 is the public room, the only id RecvMessageByRoom skips when recording times;
            // its log is reset to an empty array on each sign-in.
            Const.SetRoomChatLogByID(0, JsonMapper.ToObject("[]"));
            // Read from the form before SigninSuccess loads the next scene.
            userData["account"] = Signin.self.account.text;
            // Filled per room by ACT_GETMEMBER replies; AddRoomB and RemoveMember read it.
            userData["memberList"] = JsonMapper.ToObject("{}");
            foreach (string key in userData["roomList"].Keys)
            {
                int rid = int.Parse(key);
                // Uses the time last stored by SetRoomLastTime for that room.
                QuestChatLog(rid, Const.GetRoomLastTime(rid));
            }

            Signin.self.SigninSuccess();
            isSignin = true;

        }
        else
        {
            Signin.self.SigninFailed();
        }
    }
    void ACKSignup(ref JsonData json)
    {
        if ((bool)json["state"])
        {
            Signup.self.SignupSuccess();
        }
        else
        {
            Signup.self.SignupFailed();
        }
    }
    void RecvMessageByFriend(ref JsonData json)
    {
        int id = (int)json["id"];
        // The message is logged even when no friend item exists; only the sidebar and chat view
        // updates are skipped.
        LogMessage(id, id, json["text"].ToString());
        if (!Siderbar.self.friends.ContainsKey(id))
            return;
        //stauts : no chat with that reciver
        if (!ChatView.self.gameObject.activeSelf || ChatView.self.isRoom || ChatView.self.id != id)
        {
            // The chat view is hidden, showing a room, or showing another friend, so the sidebar
            // item gets a hint and a preview of the text instead.
            Siderbar.self.friends[id].MessageHint();
            Siderbar.self.friends[id].text.text = json["text"].ToString();
            return;
        }
        //status: current is chat
        ChatView.self.FlushOneMessage(json["text"].ToString(), id);
    }

    void AddFriendA(ref JsonData json)
    {
        // Friend requests carry the name directly; room id 0 and false mark the request as a
        // friend request, not a room request.
        RequestArea.self.AddRequest((int)json["id"], (string)json["name"], 0,false);
    }

    void AckAddFriendA(ref JsonData json)
    {
        // Results show only while both the search bar and its result board are visible; state
        // codes with no case leave the hint unchanged.
        if (!Searchbar.self.resboard.activeSelf || !Searchbar.self.gameObject.activeSelf)
            return;
        switch ((int)json["state"])
        {
            case 0:
                Searchbar.self.hint.text = "发送成功";
                break;
            case -1:
                Searchbar.self.hint.text = "账号不存在！";
                break;
            case -2:
                Searchbar.self.hint.text = "不允许添加自己为好友！";
                break;
            case -3:
                Searchbar.self.hint.text = "你们已经是好友了，不必重复添加";
                break;
            default:
                break;
        }
    }

    void AddFriendB(ref JsonData json)
    {
        // friList keys are friend id strings, and each maps to the friend's name.
        userData["friList"][json["id"].ToString()] = json["name"].ToString();
        Siderbar.self.AddFriendItem((int)json["id"], json["name"].ToString());
        Siderbar.self.friends[(int)json["id"]].MessageHint();
    }

    void RemoveFriend(ref JsonData json)
    {
        int fri_uid = (int)json["id"];
        userData["friList"].Remove(fri_uid.ToString());
        // Expects a sidebar item for this id; it is destroyed and then removed from the
        // dictionary.
        Destroy(Siderbar.self.friends[fri_uid].gameObject);
        Siderbar.self.friends.Remove(fri_uid);
        // If the removed friend's chat is open, the view closes and the hint board shows a
        // message.
        if (!ChatView.self.isRoom && ChatView.self.id == fri_uid)
        {
            ChatView.self.hint.text = "你们已不是好友！";
            ChatView.self.hintboard.SetActive(true);
            ChatView.self.gameObject.SetActive(false);
        }
    }

    void AddRoomA(ref JsonData json)
    {
        // Sends a name request when the requester's name is not cached; the request item is
        // created with an empty name either way.
        if (Const.Getname((int)json["uid"]) == "")
            GetName((int)json["uid"]);
        RequestArea.self.AddRequest((int)json["uid"], "", (int)json["rid"],true);
    }

    void AckAddRoomA(ref JsonData json)
    {
        if (!Searchbar.self.resboard.activeSelf || !Searchbar.self.gameObject.activeSelf)
            return;
        switch ((int)json["state"])
        {
            case 0:
                Searchbar.self.hint.text = "发送成功";
                break;
            case -1:
                Searchbar.self.hint.text = "群号错误！";
                break;
            case -2:
                Searchbar.self.hint.text = "你已经在该群了！";
                break;
            default:
                break;
        }
    }

    void AddRoomB(ref JsonData json)
    {
        int rid = (int)json["rid"];
        int mid = (int)json["uid"];
        // Compares the joining user with the signed-in user's id, which separates this client's
        // own joins from other users' joins.
        if (mid == (int)userData["id"])//you join room
        {
            // These calls only send requests; the room name and the member list arrive later
            // through ACT_GETRNAME and ACT_GETMEMBER.
            GetRoomName(rid);
            GetMember(rid);
            // Stores whatever name Const holds for the room at this moment.
            userData["roomList"][json["rid"].ToString()] = Const.GetRoomname(rid);
            // Requests the log from timestamp "0" rather than from a recorded last time.
            QuestChatLog(rid, "0");
            Siderbar.self.AddRoomItem(rid, Const.GetRoomname(rid));
            if (ChatView.self.isRoom && ChatView.self.id == rid)
            {
                // Child 0 of memberContent is kept; the other member items are destroyed so that
                // the later ACT_GETMEMBER reply can reload the list.
                for (int i = 1; i < ChatView.self.memberContent.transform.childCount; i++)
                {
                    Destroy(ChatView.self.memberContent.transform.GetChild(i).gameObject);
                }
            }
        }
        else if (userData["memberList"].ContainsKey(json["rid"].ToString()))//others join room with you
        {
            // Reached only when this room's member list has already been loaded; the new member is
            // appended to it.
            JsonData members = userData["memberList"][json["rid"].ToString()];
            JsonData member = new JsonData();
            // Each member entry is a two-item array [id, name], the shape RemoveMember matches on
            // index 0.
            member.Add(mid);
            member.Add(Const.Getname(mid));
            members.Add(member);
            // The name may still be empty here; a name request is sent, and the stored entry keeps
            // the empty name.
            if (Const.Getname(mid) == "")
                GetName(mid);
            ChatView.self.AddMembers(rid, mid, Const.Getname(mid));
        }
    }

    void RemoveMember(ref JsonData json)
    {
        int mid = (int)json["uid"];
        int rid = (int)json["rid"];
        if (mid == (int)userData["id"])//you leave room
        {
            userData["roomList"].Remove(rid.ToString());
            Destroy(Siderbar.self.rooms[rid].gameObject);
            Siderbar.self.rooms.Remove(rid);
            if (ChatView.self.isRoom && ChatView.self.id == rid)
            {
                ChatView.self.hint.text = "你已被踢出群聊！";
                ChatView.self.hintboard.SetActive(true);
                ChatView.self.gameObject.SetActive(false);
            }
        }
        else//others leave your room
        {
            // Removes only the first entry whose id matches, then stops.
            for (int i = 0; i < userData["memberList"][rid.ToString()].Count; i++)
            {
                if ((int)userData["memberList"][rid.ToString()][i][0] == mid)
                {
                    userData["memberList"][rid.ToString()].Remove(userData["memberList"][rid.ToString()][i]);
                    break;
                }

            }
            if (ChatView.self.isRoom && ChatView.self.id == rid)
            {
                print("memberNum : " + ChatView.self.memberContent.transform.childCount.ToString());
                // Starts at child 1, so the first child of memberContent is never matched.
                for (int i = 1; i < ChatView.self.memberContent.transform.childCount; i++)
                {
                    GameObject item = ChatView.self.memberContent.transform.GetChild(i).gameObject;
                    if (item.GetComponent<Member>().id == mid)
                    {
                        Destroy(item);
                        break;
                    }
                }
            }
        }
    }

    void RecvMessageByRoom(ref JsonData json)
    {
        int rid = (int)json["id"];
        // The sender arrives as an [id, name] pair, and the name refreshes the Const name cache.
        int sender = (int)json["sender"][0];
        Const.Setname(sender, json["sender"][1].ToString());
        // Only non-public rooms record a last time, and ACKSignin uses that time for the next log
        // request.
        if (rid != 0)//not  public;id == 0 means public
            Const.SetRoomLastTime(rid, json["sendtime"].ToString());
        LogMessage(rid, sender, json["text"].ToString(), true);
        // Same choice as for friends: a sidebar hint and a prefixed preview unless this room's
        // chat is the one open.
        if (!ChatView.self.gameObject.activeSelf || !ChatView.self.isRoom || ChatView.self.id != rid)
        {
            Siderbar.self.rooms[rid].MessageHint();
            Siderbar.self.rooms[rid].text.text = Const.Getname(sender) + " : " + json["text"].ToString();
            return;
        }
        //status: current is chat
        ChatView.self.FlushOneMessage(json["text"].ToString(), sender);
    }

    /// <summary>
    /// Each chatlog entry is [sender id, text]. Every entry is logged, but only the last one
    /// updates the sidebar hint, the preview and the room's last time from json["time"]. An empty
    /// chatlog changes nothing.
    /// </summary>
    void GetChatLog(ref JsonData json)
    {
        int id = (int)json["id"];
        for (int i = 0; i < json["chatlog"].Count; i++)
        {
            LogMessage(id, (int)json["chatlog"][i][0], json["chatlog"][i][1].ToString(), true);
            // With three entries, this block runs once, at i == 2.
            if (i == json["chatlog"].Count - 1)
            {
                Siderbar.self.rooms[id].MessageHint();
                Const.SetRoomLastTime(id, json["time"].ToString());
                Siderbar.self.rooms[id].text.text = Const.Getname((int)json["chatlog"][i][0]) + " : " + json["chatlog"][i][1].ToString();
            }

        }
    }
    /// <summary>
    /// Handles the reply to a room creation: caches the name, adds the room to roomList and the
    /// sidebar, and reports success in the create bar.
    /// </summary>
    void CreateRoom(ref JsonData json)
    {
        int rid = (int)json["id"];
        string name = json["name"].ToString();
        Const.SetRoomname(rid, name);
        userData["roomList"][rid.ToString()] = name;
        Siderbar.self.AddRoomItem(rid, name);
        Createbar.self.hint.text = "创建成功";
    }
    /// <summary>
    /// Follows the same removal steps as RemoveMember's own-leave branch, with a different hint.
    /// </summary>
    void DelRoom(ref JsonData json)
    {
        int rid = (int)json["rid"];
        userData["roomList"].Remove(rid.ToString());
        Destroy(Siderbar.self.rooms[rid].gameObject);
        Siderbar.self.rooms.Remove(rid);

        if (ChatView.self.isRoom && ChatView.self.id == rid)
        {
            ChatView.self.hint.text = "该群已解散";
            ChatView.self.hintboard.SetActive(true);
            ChatView.self.gameObject.SetActive(false);
        }
    }


    /// <summary>
    /// Copies source into target starting at offset, clamping both the offset and the count to fit.
    /// A 4-byte source given size 12 at offset 0 copies only 4 bytes.
    /// </summary>
    public static void memcpy(byte[] target, byte[] source, int offset, int size)
    {
        // An offset past the end is moved to the last index, so at most one byte can be written
        // there.
        offset = Mathf.Min(offset, target.Length - 1);
        size = Mathf.Min(size, Mathf.Min(source.Length, target.Length - offset));
        int srcOffset = 0;
        while (size-- > 0)
        {
            target[offset++] = source[srcOffset++];
        }
    }

    /// <summary>
    /// Only sends the lookup; the ACT_GETNAME reply fills the Const name cache through DealTask.
    /// </summary>
    public static void GetName(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETNAME;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }
    public static void GetRoomName(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETRNAME;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }
    public static void GetMember(int rid)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETMEMBER;
        json["id"] = rid;
        WriteMessage(json.ToJson());
    }
    /// <summary>
    /// The ACT_GETSTATUS reply is passed to InformationBox.SetStatus.
    /// </summary>
    public static void GetStatus(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETSTATUS;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }

    public static void AddFriAID(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_ADDFAID;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }
    /// <summary>
    /// Frames a message as a 12-byte header followed by the UTF-8 body, and sends len + 12 bytes.
    /// Only the first 4 header bytes carry the body length, in big-endian order; the other 8 stay
    /// zero. For example, "{}" has len 2, so the header starts 0 0 0 2 and 14 bytes are written.
    /// </summary>
    public static bool WriteMessage(string json)
    {
        byte[] buffer = new byte[65535];
        int len = Encoding.UTF8.GetByteCount(json);
        print("write : " + len.ToString() + " bytes");
        // The 4-byte length array limits this copy to 4 bytes, even though size 12 is passed.
        memcpy(buffer, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(len)), 0, 12);/*copy head*/
        memcpy(buffer, Encoding.UTF8.GetBytes(json), 12, len);/*copy body*/

        // The write result becomes the connection flag, so a failed send brings up ConAlert's box.
        bool res = client.Write(buffer, len + 12);
        if (!res)
        {
            isConnect = false;
            return res;
        }
        isConnect = true;
        return res;
    }


    /// <summary>
    /// Appends "sender.message" to the friend or room log in Const; sender 42 sending "hi" is
    /// stored as "42.hi". For rooms, an unknown sender's name is also requested.
    /// </summary>
    public static void LogMessage(int id, int sender, string message, bool isRoom = false)
    {
        JsonData array;
        if (!isRoom)//is friend
        {
            array = Const.GetFriendChatLogByID(id);
            array.Add(sender.ToString() + "." + message);
            Const.SetFriendChatLogByID(id, array);
        }
        else//is room
        {
            array = Const.GetRoomChatLogByID(id);
            array.Add(sender.ToString() + "." + message);
            if (Const.Getname(sender) == "")
                GetName(sender);
            Const.SetRoomChatLogByID(id, array);
        }
    }

    /// <summary>
    /// Called from the receive thread, which is why the lock is needed.
    /// </summary>
    static void AddTask(JsonData json)
    {
        lock (taskpoollock)
        {
            taskpool.Enqueue(json);
        }
    }

    /// <summary>
    /// Called on the main thread from DealTask; returns null when the queue is empty.
    /// </summary>
    static JsonData GetTask()
    {
        JsonData json = null;
        lock (taskpoollock)
        {
            if (taskpool.Count > 0)
            {
                json = taskpool.Dequeue();
                return json;
            }
        }
        return json;
    }
    /// <summary>
    /// Runs on the receive thread. A ReadOneMessage result of -1 clears isConnect and ends the
    /// loop, 1 skips to the next read, and 0 queues the parsed message. The same buffer is reused
    /// for every message.
    /// </summary>
    void MainReceive()
    {
        byte[] buffer = new byte[65535];
        print("do recv");
        while (true)
        {
            JsonData json = new JsonData();
            int ret = ReadOneMessage(buffer, ref json);
            if (ret == -1)
            {
                isConnect = false;
                print("recv thread over!");
                break;
            }
            else
            {
                isConnect = true;
                if (ret == 1)continue;
            }
            AddTask(json);
        }
    }
    /// <summary>
    /// Returns 0 with a parsed message, and 1 when this message is skipped: a timeout, a length
    /// outside 1 to 65534, or invalid JSON. Returns -1 when the read reports 0 bytes.
    /// </summary>
    int ReadOneMessage(byte[] buffer, ref JsonData json)
    {
        int len;
        int read = client.Read(buffer, 0, 12);
        if (read == -1)//timeout
        {
            return 1;
        }
        if (read == 0)
        {
            return -1;
        }
        // The first 4 header bytes hold the body length in network order; the remaining 8 header
        // bytes are not used.
        len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
        print("len :" + len.ToString());
        if (len == 0 || len >= 65535)
        {
            print("len is illegal !");
            return 1;
        }
        printHead(buffer);

        // The body is read into the buffer directly after the 12 header bytes.
        read = client.Read(buffer, 12, len);
        if (read == -1)
        {
            return 1;
        }
        if (read == 0)
        {
            return -1;
        }
        try
        {
            // Only LitJson parse errors are caught; the message is dropped and the receive loop
            // goes on.
            json = JsonMapper.ToObject(Encoding.UTF8.GetString(buffer, 12, len));
        }
        catch (LitJson.JsonException)
        {
            print("json error!");
            return 1;
        }
        print("recv json : \n" + json.ToJson());
        return 0;
    }
    /// <summary>
    /// Logs the 12 header bytes as space-separated decimal values.
    /// </summary>
    void printHead(byte[] buffer)
    {
        string head = "";
        for (int i = 0; i < 12; i++)
        {
            head += buffer[i].ToString() + " ";
        }
        print("head : " + head);
    }
}
