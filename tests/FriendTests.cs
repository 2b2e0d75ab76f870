using System.Text.Json.Nodes;
using Xunit;

public class FriendTests : ClientTest
{
    [Fact]
    public void AFriendRequestShowsAndShowsAgainAfterSigningInAgain()
    {
        string me = SignedIn();
        var asker = new Peer(NewAccount(), true);
        asker.Send(Const.Act.ACT_ADDFA, new JsonObject { ["account"] = me });
        Until(() => Text("request/uname") == asker.name);
        Assert.Equal("交个朋友吧！", Text("request/text"));

        Click("btn_exit");
        Until(SigninStarted);
        SignIn(me);
        Until(() => Text("request/uname") == asker.name);
    }

    [Fact]
    public void SearchShowsAHintForEachAnswer()
    {
        string me = SignedIn();
        var other = new Peer(NewAccount(), true);
        Click("btn_search");
        Frames(0.05);
        // With the input still empty, nothing is sent and no result board opens.
        Click("btn_addfriend");
        Assert.False(Shown("searchbar/resboard"));
        void Expect(string account, string hint)
        {
            Type("searchbar/input", account);
            Click("btn_addfriend");
            Until(() => Text("searchbar/resboard/hint") == hint);
            Click("searchbar/resboard/btn_ok");
        }
        Expect(other.account, "发送成功");
        Assert.Equal(MyId, (int)other.Expect(Const.Act.ACT_ADDFA)["id"]);
        Expect("nobody", "账号不存在！");
        Expect(me, "不允许添加自己为好友！");
        // Once the other side accepts, the two are friends, so the same search now gets the
        // already-friends hint.
        other.Send(Const.Act.ACT_ADDFB, new JsonObject { ["id"] = MyId });
        Until(() => Text("friend/uname") == other.name);
        Expect(other.account, "你们已经是好友了，不必重复添加");
    }

    [Fact]
    public void AddAFriendFromTheInfoBoxOfAPublicChatIcon()
    {
        SignedIn();
        var other = new Peer(NewAccount(), true);
        Click("room");
        other.Send(Const.Act.ACT_CHATR, new JsonObject { ["id"] = 0, ["text"] = "hello all", ["name"] = other.name });
        Until(() => Shown("messages/left/icon"));
        Click("messages/left/icon");
        Until(() => Text("information/account") == other.account);
        Click("information/btn_add");
        other.Expect(Const.Act.ACT_ADDFA);
    }

    [Fact]
    public void AcceptingMakesFriendsAndRefusingChangesNothing()
    {
        string me = SignedIn();
        var accepted = new Peer(NewAccount(), true);
        Befriend(accepted, me);
        Assert.Equal(accepted.name, Text("friend/uname"));
        Assert.True(Shown("friend/unread"));

        var refused = new Peer(NewAccount(), true);
        refused.Send(Const.Act.ACT_ADDFA, new JsonObject { ["account"] = me });
        Until(() => Shown("request"));
        Click("request/btn_refuse");
        Frames(0.1);
        Assert.False(Shown("request"));
        // Refusing must not add a second friend item.
        Assert.False(Shown("friend", 2));
        Assert.False(refused.Got(Const.Act.ACT_ADDFB));
    }

    [Fact]
    public void AFriendItemShowsOnlineOrOffline()
    {
        string me = SignedIn();
        var friend = new Peer(NewAccount(), true);
        Befriend(friend, me);
        Until(() => Text("friend/state") == "在线");
        // Closing the peer's connection takes the friend offline; signing in again with the same
        // account brings them back online.
        friend.Dispose();
        Until(() => Text("friend/state") == "离线");
        new Peer(friend.account, true);
        Until(() => Text("friend/state") == "在线");
    }

    [Fact]
    public void ChatWithAFriendBothWays()
    {
        string me = SignedIn();
        var friend = new Peer(NewAccount(), true);
        Befriend(friend, me);
        Click("friend");
        Click("chatview/btn_close");
        friend.Send(Const.Act.ACT_CHATF, new JsonObject { ["id"] = MyId, ["text"] = "hi" });
        Until(() => Text("friend/text") == "hi" && Shown("friend/unread"));

        Click("friend");
        Until(() => Text("messages/left/text") == "hi");
        Type("chatview/input", "hello");
        Click("chatview/btn_send");
        friend.Expect(Const.Act.ACT_CHATF, "hello");
        Assert.Equal("hello", Text("messages/right/text"));
        friend.Send(Const.Act.ACT_CHATF, new JsonObject { ["id"] = MyId, ["text"] = "again" });
        Until(() => Text("messages/left/text", 2) == "again");
        // A second press without typing anything must send nothing.
        Click("chatview/btn_send");
        Assert.False(friend.Got(Const.Act.ACT_CHATF));

        // Reopening the chat must show both earlier messages again, in their order.
        Click("chatview/btn_close");
        Click("friend");
        Until(() => Text("messages/right/text") == "hello" && Text("messages/left/text", 2) == "again");
    }

    [Fact]
    public void TheInfoBoxShowsTheUserAndTheButtonsThatFit()
    {
        string me = SignedIn();
        var friend = new Peer(NewAccount(), true);
        Befriend(friend, me);
        Click("friend");
        Until(() => Text("members/member/uname") == friend.name);
        Click("members/member");
        Until(() => Text("information/account") == friend.account);
        Assert.Equal(friend.name, Text("information/name"));
        Assert.Equal(friend.id.ToString(), Text("information/id"));
        Assert.NotEqual("", Text("information/createtime"));
        Assert.True(Shown("information/btn_del") && !Shown("information/btn_add"));

        Click("room");
        Type("chatview/input", "me here");
        Click("chatview/btn_send");
        Until(() => Shown("messages/right/icon"));
        Click("messages/right/icon");
        Until(() => Text("information/account") == me);
        // In one's own info box none of the add, delete, remove or delete-room buttons are shown.
        Assert.False(Shown("information/btn_add") || Shown("information/btn_del") || Shown("information/btn_remove") || Shown("information/btn_delroom"));
    }

    [Fact]
    public void RemovingAFriendTakesItFromBothListsAndClosesTheOpenChat()
    {
        string me = SignedIn();
        var removed = new Peer(NewAccount(), true);
        Befriend(removed, me);
        Click("friend");
        Click("members/member");
        Click("information/btn_del");
        Assert.Equal(MyId, (int)removed.Expect(Const.Act.ACT_REMOVEF)["id"]);
        Until(() => !Shown("friend"));
        Click("hintboard/btn_ok");

        var remover = new Peer(NewAccount(), true);
        Befriend(remover, me);
        Click("friend");
        // Being removed by the other side must close the open chat, drop the friend item and show
        // the hint.
        remover.Send(Const.Act.ACT_REMOVEF, new JsonObject { ["id"] = MyId });
        Until(() => Text("hintboard/hint") == "你们已不是好友！");
        Assert.False(Shown("chatview") || Shown("friend"));
    }
}
