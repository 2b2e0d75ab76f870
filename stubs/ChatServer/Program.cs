// Replacement for the chat server the client talks to, which can't be had: a console program on 127.0.0.1:8011
// answering the client's protocol from its own data, kept in memory. Each message: a 12-byte header whose first
// 4 bytes are the body's length (big-endian), then the UTF-8 JSON body with "act".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

public class ChatServer
{
    enum Act
    {
        SIGNUP, SIGNIN, CHATF, ACKSIGNUP, ACKSIGNIN, ADDFA, ADDFB, REMOVEF, ACKADDFA, CHATR, ONLINECNT, FRISTATE,
        GETLOG, GETNAME, GETRNAME, GETMEMBER, GETSTATUS, ADDRA, ADDRB, ACKADDRA, ADDFAID, CREATER, REMOVEM, DELROOM
    }

    class User
    {
        public int id;
        public string account, name, password, createtime, lastsignin = "";
        public readonly HashSet<int> friends = new HashSet<int>();
        public Socket conn;
    }

    class Room
    {
        public string name;
        public readonly List<int> members = new List<int>(); // the admin first
        public readonly List<(int uid, string text, long time)> log = new List<(int, string, long)>();
    }

    // User ids start at 1; room 0 is the public room, which every signed-in user is in.
    readonly List<User> users = new List<User>();
    readonly Dictionary<int, Room> rooms = new Dictionary<int, Room> { [0] = new Room { name = "公共聊天室" } };
    readonly Dictionary<Socket, User> signedIn = new Dictionary<Socket, User>();
    readonly HashSet<(int asker, int asked)> friendRequests = new HashSet<(int, int)>();
    readonly HashSet<(int uid, int rid)> roomRequests = new HashSet<(int, int)>();
    readonly List<Socket> conns = new List<Socket>();
    readonly object gate = new object();
    TcpListener listener;
    int nextRoom = 1;
    long lastTime;

    public static void Main()
    {
        new ChatServer().Start();
        Console.WriteLine("chat server on 127.0.0.1:8011");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, 8011);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    Socket s = listener.AcceptSocket();
                    lock (gate)
                        conns.Add(s);
                    new Thread(() => Serve(s)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Stop();
        lock (gate)
            conns.ForEach(s => s.Close());
    }

    void Serve(Socket s)
    {
        var header = new byte[12];
        while (ReadFull(s, header))
        {
            var body = new byte[IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0))];
            if (!ReadFull(s, body))
                break;
            lock (gate)
            {
                try
                {
                    Handle(s, JsonNode.Parse(body).AsObject());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("bad message: " + e.Message);
                }
            }
        }
        lock (gate)
        {
            conns.Remove(s);
            if (signedIn.Remove(s, out User u) && u.conn == s)
            {
                u.conn = null;
                Presence(u);
            }
        }
        s.Close();
    }

    static bool ReadFull(Socket s, byte[] buffer)
    {
        try
        {
            for (int got = 0, n; got < buffer.Length; got += n)
            {
                if ((n = s.Receive(buffer, got, buffer.Length - got, SocketFlags.None)) == 0)
                    return false;
            }
            return true;
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
            return false;
        }
    }

    static void Send(Socket s, Act act, JsonObject msg)
    {
        if (s == null)
            return;
        msg["act"] = (int)act;
        byte[] body = Encoding.UTF8.GetBytes(msg.ToJsonString());
        var buffer = new byte[12 + body.Length];
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).CopyTo(buffer, 0);
        body.CopyTo(buffer, 12);
        try
        {
            s.Send(buffer);
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
        }
    }

    User Find(int id) => id >= 1 && id <= users.Count ? users[id - 1] : null;
    IEnumerable<User> Online => users.Where(u => u.conn != null);
    static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    static JsonArray Pair(int a, string b) => new JsonArray(a, b);

    // Who is online changed: the count to everyone signed in, the user's state to their signed-in friends.
    void Presence(User u)
    {
        foreach (User other in Online)
            Send(other.conn, Act.ONLINECNT, new JsonObject { ["cnt"] = Online.Count() });
        foreach (int f in u.friends)
            Send(Find(f).conn, Act.FRISTATE, new JsonObject { ["id"] = u.id, ["state"] = u.conn != null ? 1 : 0 });
    }

    void ToMembers(Room room, Act act, JsonObject msg)
    {
        foreach (User m in room == rooms[0] ? Online : room.members.Select(Find))
            Send(m.conn, act, (JsonObject)msg.DeepClone());
    }

    void Handle(Socket s, JsonObject msg)
    {
        var act = (Act)(int)msg["act"];
        signedIn.TryGetValue(s, out User u);
        if (act == Act.SIGNUP)
        {
            bool free = !users.Any(x => x.account == (string)msg["account"]);
            if (free)
                users.Add(new User { id = users.Count + 1, account = (string)msg["account"], name = (string)msg["name"],
                    password = (string)msg["password"], createtime = Now() });
            Send(s, Act.ACKSIGNUP, new JsonObject { ["state"] = free });
        }
        else if (act == Act.SIGNIN)
        {
            u = users.FirstOrDefault(x => x.account == (string)msg["account"] && x.password == (string)msg["password"]);
            if (u == null)
            {
                Send(s, Act.ACKSIGNIN, new JsonObject { ["state"] = false });
                return;
            }
            signedIn[s] = u;
            u.conn = s;
            u.lastsignin = Now();
            var friList = new JsonObject();
            foreach (int f in u.friends)
                friList[f.ToString()] = Find(f).name;
            var roomList = new JsonObject();
            foreach (var r in rooms.Where(r => r.Key > 0 && r.Value.members.Contains(u.id)))
                roomList[r.Key.ToString()] = r.Value.name;
            Send(s, Act.ACKSIGNIN, new JsonObject { ["state"] = true, ["id"] = u.id, ["name"] = u.name,
                ["friList"] = friList, ["roomList"] = roomList });
            Presence(u);
            foreach (int f in u.friends)
                Send(s, Act.FRISTATE, new JsonObject { ["id"] = f, ["state"] = Find(f).conn != null ? 1 : 0 });
        }
        else if (u != null)
            Handle(s, u, act, msg);
    }

    void Handle(Socket s, User u, Act act, JsonObject msg)
    {
        int id = msg["id"] != null ? (int)msg["id"] : 0;
        int rid = msg["rid"] != null ? (int)msg["rid"] : 0;
        rooms.TryGetValue(act == Act.CHATR || act == Act.GETLOG || act == Act.GETMEMBER ? id : rid, out Room room);
        bool admin = room != null && rid > 0 && room.members[0] == u.id;
        User other = Find(act == Act.ADDRB || act == Act.REMOVEM ? (int)msg["uid"] : id);
        switch (act)
        {
            case Act.CHATF:
                if (u.friends.Contains(id))
                    Send(other.conn, Act.CHATF, new JsonObject { ["id"] = u.id, ["text"] = (string)msg["text"] });
                break;
            case Act.ADDFA:
            case Act.ADDFAID:
                other = act == Act.ADDFA ? users.FirstOrDefault(x => x.account == (string)msg["account"]) : other;
                int state = other == null ? -1 : other == u ? -2 : u.friends.Contains(other.id) ? -3 : 0;
                if (state == 0)
                {
                    friendRequests.Add((u.id, other.id));
                    Send(other.conn, Act.ADDFA, new JsonObject { ["id"] = u.id, ["name"] = u.name });
                }
                Send(s, Act.ACKADDFA, new JsonObject { ["state"] = state });
                break;
            case Act.ADDFB:
                if (!friendRequests.Remove((id, u.id)))
                    break;
                u.friends.Add(id);
                other.friends.Add(u.id);
                Send(other.conn, Act.ADDFB, new JsonObject { ["id"] = u.id, ["name"] = u.name });
                Send(other.conn, Act.FRISTATE, new JsonObject { ["id"] = u.id, ["state"] = 1 });
                Send(s, Act.FRISTATE, new JsonObject { ["id"] = id, ["state"] = other.conn != null ? 1 : 0 });
                break;
            case Act.REMOVEF:
                if (!u.friends.Remove(id))
                    break;
                other.friends.Remove(u.id);
                Send(s, Act.REMOVEF, new JsonObject { ["id"] = id });
                Send(other.conn, Act.REMOVEF, new JsonObject { ["id"] = u.id });
                break;
            case Act.CHATR:
                if (room == null || id > 0 && !room.members.Contains(u.id))
                    break;
                long time = lastTime = Math.Max(lastTime + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (id > 0)
                    room.log.Add((u.id, (string)msg["text"], time));
                ToMembers(room, Act.CHATR, new JsonObject { ["id"] = id, ["sender"] = Pair(u.id, u.name),
                    ["sendtime"] = time, ["text"] = (string)msg["text"] });
                break;
            case Act.ADDRA:
                state = room == null ? -1 : rid == 0 || room.members.Contains(u.id) ? -2 : 0;
                if (state == 0)
                {
                    roomRequests.Add((u.id, rid));
                    Send(Find(room.members[0]).conn, Act.ADDRA, new JsonObject { ["uid"] = u.id, ["rid"] = rid });
                }
                Send(s, Act.ACKADDRA, new JsonObject { ["state"] = state });
                break;
            case Act.ADDRB:
                if (!admin || !roomRequests.Remove((other.id, rid)) || room.members.Contains(other.id))
                    break;
                room.members.Add(other.id);
                ToMembers(room, Act.ADDRB, new JsonObject { ["rid"] = rid, ["uid"] = other.id });
                break;
            case Act.CREATER:
                rooms[nextRoom] = new Room { name = (string)msg["name"] };
                rooms[nextRoom].members.Add(u.id);
                Send(s, Act.CREATER, new JsonObject { ["id"] = nextRoom++, ["name"] = (string)msg["name"] });
                break;
            case Act.REMOVEM:
                if (!admin || other == u || !room.members.Contains(other.id))
                    break;
                ToMembers(room, Act.REMOVEM, new JsonObject { ["uid"] = other.id, ["rid"] = rid });
                room.members.Remove(other.id);
                break;
            case Act.DELROOM:
                if (!admin)
                    break;
                ToMembers(room, Act.DELROOM, new JsonObject { ["rid"] = rid });
                rooms.Remove(rid);
                break;
            case Act.GETLOG:
                if (room == null || !room.members.Contains(u.id))
                    break;
                long start = long.Parse((string)msg["starttime"]);
                var since = room.log.Where(l => l.time > start).ToList();
                Send(s, Act.GETLOG, new JsonObject { ["id"] = id, ["chatlog"] = new JsonArray(since.Select(l => Pair(l.uid, l.text)).ToArray()),
                    ["time"] = since.Count > 0 ? since.Last().time : start });
                break;
            case Act.GETNAME:
                Send(s, Act.GETNAME, new JsonObject { ["id"] = id, ["name"] = other?.name ?? "" });
                break;
            case Act.GETRNAME:
                Send(s, Act.GETRNAME, new JsonObject { ["id"] = id, ["name"] = rooms.TryGetValue(id, out room) ? room.name : "" });
                break;
            case Act.GETMEMBER:
                if (room != null)
                    Send(s, Act.GETMEMBER, new JsonObject { ["id"] = id,
                        ["members"] = new JsonArray(room.members.Select(m => Pair(m, Find(m).name)).ToArray()) });
                break;
            case Act.GETSTATUS:
                if (other != null)
                    Send(s, Act.GETSTATUS, new JsonObject { ["id"] = id, ["name"] = other.name, ["account"] = other.account,
                        ["email"] = "", ["createtime"] = other.createtime, ["lastsignin"] = other.lastsignin });
                break;
        }
    }
}
