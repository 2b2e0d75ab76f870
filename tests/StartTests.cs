/*
 * Drives the chat client's start screens end to end. Each test clicks and types into the UI
 * through the ClientTest helpers, runs frames until the expected objects appear, and then checks
 * texts and interactability. Accounts come from NewAccount and are registered by a throwaway Peer,
 * whose constructor signs up with password1, so SignIn can use its default password. All tests
 * share one client and one server, and ClientTest.Dispose returns the client to the sign-in screen
 * after each. The last test instead checks the client's socket wrapper directly against a local
 * listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class StartTests : ClientTest
{
    [Fact]
    public void ServerAwayShowsTheAlertAndReconnectBringsTheFormBack()
    {
        // Stopping the shared server drops the client's connection, so the connection alert box
        // must appear and the sign-in form must stop taking input.
        World.server.Stop();
        Until(() => Shown("conalert/box"));
        Assert.False(Host.Find("signin").GetComponent<CanvasGroup>().interactable);
        // Reconnecting while the server is still down must leave the alert in place.
        Click("btn_reconnect");
        Assert.True(Shown("conalert/box"));

        World.server.Start();
        Click("btn_reconnect");
        Assert.False(Shown("conalert/box"));
        Assert.True(Host.Find("signin").GetComponent<CanvasGroup>().interactable);
        // A fresh account registered by a Peer shows that the restored connection carries a real
        // sign-in.
        string account = NewAccount();
        new Peer(account).Dispose();
        SignIn(account);
    }

    [Fact]
    public void SignUpFillsTheSigninFormAndATakenAccountShowsTheAlertBox()
    {
        string account = NewAccount();
        Click("btn_register");
        Frames(0.1);
        Type("signup/account", account);
        Type("signup/nickname", "Nick");
        Type("signup/password", "password1");
        Frames(0.1);
        Click("btn_signup");
        Until(() => Shown("signin/account"));
        Assert.Equal(account, Text("signin/account"));
        Assert.Equal("password1", Text("signin/password"));

        Click("btn_register");
        Frames(0.1);
        // No fields are typed here, so the test relies on the sign-up form keeping the previous
        // entries; the same account goes out again and is refused as taken.
        Click("btn_signup");
        Until(() => Shown("signup_failed"));
        Click("signup_failed/btn_ok");
        Assert.False(Shown("signup_failed"));
        Click("btn_back");
    }

    [Fact]
    public void SignUpAlertsDisableTheButton()
    {
        Click("btn_register");
        Type("signup/nickname", "Nick");
        // Fills all three fields and lets validation run for a few frames. It then checks the
        // alert's text and that Host.Click reports the button as not interactable instead of
        // returning empty.
        void Expect(string account, string nickname, string password, string alert, string text)
        {
            Type("signup/account", account);
            Type("signup/nickname", nickname);
            Type("signup/password", password);
            Frames(0.05);
            Assert.Equal(text, Text("signup/" + alert));
            Assert.Equal("btn_signup is not interactable\n", Host.Click("btn_signup"));
        }
        // Each case breaks one field while the others stay valid, for example a 21-character
        // account or the 5-character password "short".
        Expect(new string('a', 21), "Nick", "password1", "alerta", "账号不能超过20个字符");
        Expect("账号", "Nick", "password1", "alerta", "账号含有非法字符");
        Expect("abc", new string('n', 16), "password1", "alertb", "昵称过长！");
        Expect("abc", "Nick", "short", "alertc", "密码过短");
        Expect("abc", "Nick", new string('p', 21), "alertc", "密码过长");
        Expect("abc", "Nick", "密码密码密码密码", "alertc", "密码含有非法字符");
        Click("btn_back");
    }

    [Fact]
    public void SignInOpensTheMainSceneAfterAWrongPasswordAlert()
    {
        string account = NewAccount();
        new Peer(account).Dispose();
        Type("signin/account", account);
        Type("signin/password", "wrongpass");
        Frames(0.05);
        Click("btn_signin");
        Until(() => Shown("signin_failed"));
        Click("signin_failed/btn_ok");

        SignIn(account);
        // The Peer signed up with the upper-cased account as its nickname, so that name appears in
        // the menu.
        Assert.Equal(account.ToUpper(), Text("menu/uname"));
        Until(() => Text("rooms/room/uname") == "公共聊天室");
        // Only this client is signed in, because the Peer registered and disconnected without
        // signing in.
        Assert.Equal("1", Text("siderbar/online"));
    }

    [Fact]
    public void RememberKeepsThePasswordAndTabAndEnterSignIn()
    {
        string account = NewAccount();
        new Peer(account).Dispose();
        Host.Toggle("remember");
        Type("signin/account", account);
        Type("signin/password", "password1");
        // Typing the account again sets up the Tab check, which expects the selection to land on
        // the password field; Return then submits the form.
        Type("signin/account", account);
        Input.Press(KeyCode.Tab);
        Frames(0.05);
        Assert.Equal(Host.Find("signin/password"), EventSystem.current.currentSelectedGameObject);
        Input.Press(KeyCode.Return);
        Until(() => Shown("menu/uname"));

        Click("btn_exit");
        Until(SigninStarted);
        // With remember on, the password is still filled in after signing out.
        Assert.Equal("password1", Text("signin/password"));
        // Remember is turned off again because the prefs file lasts for the whole run, and a saved
        // password would otherwise reach later tests.
        Host.Toggle("remember");
        SignIn(account);
    }

    [Fact]
    public void OnlineCountFollowsAnotherUserSigningInAndOut()
    {
        SignedIn();
        Until(() => Text("siderbar/online") == "1");
        // A peer that signs in must raise the count, and closing its socket must lower it again.
        var other = new Peer(NewAccount(), true);
        Until(() => Text("siderbar/online") == "2");
        other.Dispose();
        Until(() => Text("siderbar/online") == "1");
    }

    [Fact]
    public void ReadGathersASplitMessageAndTellsATimeoutFromAClosedConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.True(client.Connect());
        Socket server = listener.AcceptSocket();
        new Thread(() =>
        {
            server.Send(new byte[] { 0, 0, 0, 9 });
            Thread.Sleep(200);
            server.Send(new byte[8]);
        }).Start();
        var buffer = new byte[20];
        // The 4 header bytes arrive first and 8 zero bytes follow 200 ms later, yet Read still
        // returns 12. Writing starts at offset 2, so the final header byte, 9, lands at buffer[5].
        Assert.Equal(12, client.Read(buffer, 2, 12));
        Assert.Equal(9, buffer[5]);
        // With nothing more sent, Read returns -1 for a timeout.
        Assert.Equal(-1, client.Read(buffer, 0, 12));
        server.Close();
        // Once the server side closes, Read returns 0, which tells a closed connection apart from
        // a timeout.
        Assert.Equal(0, client.Read(buffer, 0, 12));
        listener.Stop();
    }
}
