/*
 * Room tests that drive the signed-in client through its screen by object name, clicking, typing
 * and polling with Until, while Peer accounts act as other users by sending protocol messages and
 * expecting replies. The helpers set up the usual situations: a room this user creates, a room a
 * peer creates and this user joins by search and acceptance, and either kind opened in the chat
 * view. The facts check creation, the join hints, the name and history that come with a joined
 * room, accepting and refusing requests, member order, chat in a private room and in the public
 * room 0, messages missed while signed out, removal and dissolution, from the admin's side and
 * from the member's.
 */
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine.UI;
using Xunit;

public class RoomTests : ClientTest
{
    /// <summary>
    /// Opens the create bar, names the room, waits for the success hint and closes the bar. The new
    /// room is taken to be the largest key in the sidebar's rooms.
    /// </summary>
    static int CreateRoom(string name)
    {
        Click("menu/btn_create");
        Type("createbar/input", name);
        Click("createbar/btn_create");
        Until(() => Text("createbar/resboard/hint") == "创建成功");
        Click("createbar/btn_close");
        return Siderbar.self.rooms.Keys.Max();
    }

    /// <summary>
    /// The peer creates the room itself, and the id comes back in its reply.
    /// </summary>
    static int PeerRoom(Peer admin, string name)
    {
        admin.Send(Const.Act.ACT_CREATER, new JsonObject { ["name"] = name });
        return (int)admin.Expect(Const.Act.ACT_CREATER)["id"];
    }

    /// <summary>
    /// Each search is closed with the result board's ok before the next one, which leaves the
    /// search bar open.
    /// </summary>
    static void Search(string rid, string hint)
    {
        Type("searchbar/input", rid);
        Click("btn_addroom");
        Until(() => Text("searchbar/resboard/hint") == hint);
        Click("searchbar/resboard/btn_ok");
    }

    /// <summary>
    /// Joining needs both sides: this user's request from the search bar, then the admin peer,
    /// having received it, answers with ADDRB naming MyId. The wait ends when the room shows in the
    /// sidebar.
    /// </summary>
    static void JoinRoomOf(Peer admin, int rid)
    {
        Click("btn_search");
        Search(rid.ToString(), "发送成功");
        Click("searchbar/btn_close");
        admin.Expect(Const.Act.ACT_ADDRA);
        admin.Send(Const.Act.ACT_ADDRB, new JsonObject { ["uid"] = MyId, ["rid"] = rid });
        Until(() => Siderbar.self.rooms.ContainsKey(rid));
    }

    // A room of this user's, with the member accepted, open.
    static int MyRoomWith(Peer member)
    {
        // The peer asks to join and this user accepts from the request area before opening the
        // room. The admin's own entry comes first, so the peer's name is awaited in the second
        // member entry.
        int mine = CreateRoom("Mine");
        member.Send(Const.Act.ACT_ADDRA, new JsonObject { ["rid"] = mine });
        Until(() => Shown("request"));
        Click("request/btn_accept");
        Open(mine);
        Until(() => Text("members/member/uname", 2) == member.name);
        return mine;
    }

    static int TheirRoomOpen(Peer admin)
    {
        int rid = PeerRoom(admin, "Theirs");
        JoinRoomOf(admin, rid);
        Open(rid);
        return rid;
    }

    static void Open(int rid)
    {
        // Finds the room's position among the sidebar's room entries by Message.id and clicks the
        // "room" at that 1-based position. This holds as long as the entries under roomContent are
        // the only visible objects ending in "room", in the same order. A room that isn't found
        // clicks nothing.
        UnityEngine.Transform rooms = Siderbar.self.roomContent.transform;
        for (int i = 0; i < rooms.childCount; i++)
        {
            if (rooms.GetChild(i).GetComponent<Message>().id == rid)
                Click("room", i + 1);
        }
    }

    static void Says(Peer peer, int rid, string text)
    {
        peer.Send(Const.Act.ACT_CHATR, new JsonObject { ["id"] = rid, ["text"] = text, ["name"] = peer.name });
    }

    [Fact]
    public void CreateARoom()
    {
        SignedIn();
        Click("menu/btn_create");
        // Creating with an empty name shows no result board.
        Click("createbar/btn_create");
        Assert.False(Shown("createbar/resboard"));
        CreateRoom("Room A");
        // The public room's entry comes first, so the new room is the second entry.
        Assert.Equal("公共聊天室", Text("room/uname"));
        Assert.Equal("Room A", Text("room/uname", 2));
    }

    [Fact]
    public void JoiningShowsAHintForEachAnswer()
    {
        SignedIn();
        var admin = new Peer(NewAccount(), true);
        int rid = PeerRoom(admin, "Theirs");
        int mine = CreateRoom("Mine");
        Click("btn_search");
        // There is one hint for each case: a non-number, an unknown id, this user's own room, and
        // a valid request, which the admin peer then receives with this user's id.
        Search("abc", "群号只能为数字");
        Search("9999", "群号错误！");
        Search(mine.ToString(), "你已经在该群了！");
        Search(rid.ToString(), "发送成功");
        Assert.Equal(MyId, (int)admin.Expect(Const.Act.ACT_ADDRA)["uid"]);
    }

    [Fact]
    public void AJoinedRoomComesWithItsNameAndPastMessages()
    {
        SignedIn();
        var admin = new Peer(NewAccount(), true);
        int rid = PeerRoom(admin, "Club");
        // The message is sent before this user joins. After the join, the entry shows the room's
        // name and "sender : text" with the unread marker on, and opening the room shows the
        // message as the first left bubble.
        Says(admin, rid, "before you");
        JoinRoomOf(admin, rid);
        Until(() => Text("room/uname", 2) == "Club" && Text("room/text", 2).EndsWith(" : before you"));
        Assert.True(Siderbar.self.rooms[rid].hint.activeSelf);
        Open(rid);
        Until(() => Text("messages/left/text") == "before you");
    }

    [Fact]
    public void TheAdminAcceptsOrRefusesARequestAndViewersSeeTheNewMember()
    {
        SignedIn();
        int rid = CreateRoom("Mine");
        Open(rid);
        // The member list has to be showing before the request arrives.
        Until(() => Shown("members/member"));
        var joiner = new Peer(NewAccount(), true);
        joiner.Send(Const.Act.ACT_ADDRA, new JsonObject { ["rid"] = rid });
        // The request text has the room's name after two spaces, and the request shows the asker's
        // name.
        Until(() => Text("request/text") == "申请加入群  Mine" && Text("request/uname") == joiner.name);
        Click("request/btn_accept");
        Assert.Equal(rid, (int)joiner.Expect(Const.Act.ACT_ADDRB)["rid"]);
        Until(() => Text("members/member/uname", 2) == joiner.name);

        var refused = new Peer(NewAccount(), true);
        refused.Send(Const.Act.ACT_ADDRA, new JsonObject { ["rid"] = rid });
        Until(() => Shown("request"));
        Click("request/btn_refuse");
        // The refused peer gets no acceptance, and the request leaves the screen.
        Assert.False(refused.Got(Const.Act.ACT_ADDRB));
        Assert.False(Shown("request"));
    }

    [Fact]
    public void TheMemberListShowsTheAdminFirstAndMarked()
    {
        SignedIn();
        var admin = new Peer(NewAccount(), true);
        int rid = PeerRoom(admin, "Club");
        JoinRoomOf(admin, rid);
        Open(rid);
        Until(() => Text("members/member/uname", 2) != null);
        Assert.Equal(rid.ToString(), Text("members/roominfo/rid"));
        // The admin is listed first and this user second, and only the admin's entry has a
        // non-white image.
        Assert.Equal(admin.name, Text("members/member/uname"));
        Assert.Equal(Text("menu/uname"), Text("members/member/uname", 2));
        Assert.NotEqual(UnityEngine.Color.white, Host.Find("members/member").GetComponent<Image>().color);
        Assert.Equal(UnityEngine.Color.white, Host.Find("members/member", 2).GetComponent<Image>().color);
    }

    [Fact]
    public void ChatInARoomAndInThePublicRoom()
    {
        SignedIn();
        var admin = new Peer(NewAccount(), true);
        int rid = PeerRoom(admin, "Club");
        JoinRoomOf(admin, rid);
        Says(admin, rid, "not open");
        Until(() => Text("room/text", 2) == admin.name + " : not open" && Siderbar.self.rooms[rid].hint.activeSelf);
        Says(admin, 0, "public");
        Until(() => Text("room/text") == admin.name + " : public" && Siderbar.self.rooms[0].hint.activeSelf);

        // The same steps run in the private room and in the public room 0. In each, the message
        // from before opening is the first left bubble, so the admin's reply is the second, while
        // this user's own text is the first right bubble.
        foreach (int room in new[] { rid, 0 })
        {
            Open(room);
            Type("chatview/input", "mine");
            Click("chatview/btn_send");
            Until(() => Text("messages/right/text", 1) == "mine");
            // The admin peer must receive the text this user sent.
            admin.Expect(Const.Act.ACT_CHATR, "mine");
            Says(admin, room, "open");
            Until(() => Text("messages/left/text", 2) == "open" && Text("messages/left/uname", 2) == admin.name);
        }
    }

    [Fact]
    public void RoomMessagesSentWhileSignedOutArriveAtSignIn()
    {
        string me = SignedIn();
        var admin = new Peer(NewAccount(), true);
        int rid = PeerRoom(admin, "Club");
        JoinRoomOf(admin, rid);
        Says(admin, rid, "seen");
        Until(() => Text("room/text", 2) == admin.name + " : seen");
        Click("btn_exit");
        Until(SigninStarted);
        Says(admin, rid, "while away");
        // Waiting for the admin to receive its message confirms the message went out while this
        // user was signed out, before signing back in.
        admin.Expect(Const.Act.ACT_CHATR);
        SignIn(me);
        // After signing in, the room entry shows the missed message with the unread marker on.
        Until(() => Text("room/text", 2).EndsWith(" : while away") && Siderbar.self.rooms[rid].hint.activeSelf);
    }

    [Fact]
    public void TheAdminRemovesAMemberAndARemovedMemberLosesTheRoom()
    {
        SignedIn();
        var member = new Peer(NewAccount(), true);
        int mine = MyRoomWith(member);
        // The second member entry is the peer. Its info box offers removal because this user is
        // the admin.
        Click("members/member", 2);
        Click("information/btn_remove");
        Assert.Equal(member.id, (int)member.Expect(Const.Act.ACT_REMOVEM)["uid"]);
        Until(() => !Shown("members/member", 2));

        var admin = new Peer(NewAccount(), true);
        int rid = TheirRoomOpen(admin);
        Until(() => Text("members/member/uname") == admin.name);
        Click("members/member");
        // In the peer's room this user is a plain member, so the info box shows no remove button.
        Assert.False(Shown("information/btn_remove"));
        admin.Send(Const.Act.ACT_REMOVEM, new JsonObject { ["uid"] = MyId, ["rid"] = rid });
        // Being removed shows the hint board, drops the room from the sidebar and closes the chat
        // view.
        Until(() => Text("hintboard/hint") == "你已被踢出群聊！");
        Assert.False(Siderbar.self.rooms.ContainsKey(rid) || Shown("chatview"));
    }

    [Fact]
    public void DissolvingARoomTakesItFromEveryMember()
    {
        SignedIn();
        var member = new Peer(NewAccount(), true);
        int mine = MyRoomWith(member);
        // The first member entry is this user, the admin, and the room is dissolved from there.
        Click("members/member");
        Click("information/btn_delroom");
        Assert.Equal(mine, (int)member.Expect(Const.Act.ACT_DELROOM)["rid"]);
        Until(() => !Siderbar.self.rooms.ContainsKey(mine) && Text("hintboard/hint") == "该群已解散");
        Click("hintboard/btn_ok");

        var admin = new Peer(NewAccount(), true);
        int rid = TheirRoomOpen(admin);
        admin.Send(Const.Act.ACT_DELROOM, new JsonObject { ["rid"] = rid });
        // A room that its admin peer dissolves disappears as well, with the hint board shown and
        // the chat view closed.
        Until(() => !Siderbar.self.rooms.ContainsKey(rid) && Shown("hintboard"));
        Assert.False(Shown("chatview"));
    }
}
