/*
 * Sets up the shared test harness. One World fixture starts the ChatServer, points the client at
 * loopback with a fresh prefs file, loads the first scene and waits for sign-in. ClientTest offers
 * static helpers that find, click and type into UI objects through Host. While waiting, these
 * helpers run Engine.Frame, so waits also let the client handle network traffic. Peer is a
 * raw-socket second user: a background thread reads length-prefixed JSON frames into a queue, and
 * Expect and Got drain that queue while running client frames.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One client for the whole run, built from the example's scenes, against the server replacement; every test
// starts and ends on the sign-in screen.
public class World : IDisposable
{
    /// <summary>
    /// Static so that tests can stop and restart the same server, as the reconnect test does.
    /// </summary>
    public static readonly ChatServer server = new ChatServer();

    public World()
    {
        // A unique prefs path for each run keeps saved settings, such as a remembered password,
        // from carrying over from earlier runs.
        Environment.SetEnvironmentVariable("PLAYERPREFS", Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid() + ".prefs"));
        Environment.SetEnvironmentVariable("CHAT_SERVER_HOST", "127.0.0.1");
        server.Start();
        Host.Register();
        SceneManager.LoadScene(0);
        // Blocks until the sign-in screen is up with no connection alert, which is the state every
        // test expects at its start.
        ClientTest.Until(ClientTest.SigninStarted);
    }

    public void Dispose()
    {
        server.Stop();
    }
}

[CollectionDefinition("client")]
public class ClientCollection : ICollectionFixture<World>
{
}

[Collection("client")]
public abstract class ClientTest : IDisposable
{
    /// <summary>
    /// Shared counter behind NewAccount; names stay unique because the one server lives as long as
    /// the fixture.
    /// </summary>
    static int accounts;

    public static void Until(Func<bool> condition, double seconds = 5)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // Each pass runs one client frame and sleeps 10 ms. The condition is checked once more
        // after the deadline, and on failure the assert message carries Host.Show()'s output.
        while (!condition() && DateTime.Now < end)
        {
            Engine.Frame();
            Thread.Sleep(10);
        }
        Assert.True(condition(), Host.Show());
    }

    public static void Frames(double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // The extra second keeps Until's own deadline from firing before the requested time has
        // passed.
        Until(() => DateTime.Now >= end, seconds + 1);
    }

    public static string Text(string name, int n = 1)
    {
        GameObject go = Host.Find(name, n);
        // A label's text is read first and an input field's text second; the result is null when
        // the object is not found.
        return go?.GetComponent<TextMeshProUGUI>()?.text ?? go?.GetComponent<TMP_InputField>()?.text;
    }

    public static bool SigninStarted() => Signin.self?.gameObject.activeInHierarchy == true && !Shown("conalert/box");
    public static bool Shown(string name, int n = 1) => Host.Find(name, n) != null;
    /// <summary>
    /// Host.Click and Host.Type return an empty string on success and an error text otherwise, such
    /// as "btn_signup is not interactable".
    /// </summary>
    public static void Click(string name, int n = 1) => Assert.Equal("", Host.Click(name, n));
    public static void Type(string name, string text) => Assert.Equal("", Host.Type(name, text));
    public static string NewAccount() => "user" + Interlocked.Increment(ref accounts);

    public static void SignIn(string account, string password = "password1")
    {
        Type("signin/account", account);
        Type("signin/password", password);
        Frames(0.05);
        Click("btn_signin");
        // Also requires the sidebar's online count to be non-blank before returning.
        Until(() => Shown("menu/uname") && Text("siderbar/online") != "");
    }

    // A new account, signed in on this client.
    public static string SignedIn()
    {
        string account = NewAccount();
        new Peer(account).Dispose();
        SignIn(account);
        return account;
    }

    public static int MyId => (int)Client.userData["id"];

    // The peer asks this client's user, who accepts.
    public static void Befriend(Peer peer, string myAccount)
    {
        // The peer sends a friend request naming this client's account, and the client shows it
        // under the peer's nickname. Accepting it must send ACT_ADDFB back to the peer.
        peer.Send(Const.Act.ACT_ADDFA, new JsonObject { ["account"] = myAccount });
        Until(() => Text("request/uname") == peer.name);
        Click("request/btn_accept");
        peer.Expect(Const.Act.ACT_ADDFB);
    }

    public void Dispose()
    {
        // Build index 1 means the test left the client signed in. Exiting and then waiting for
        // sign-in restores the starting state for the next test.
        if (SceneManager.GetActiveScene().buildIndex == 1)
            Click("btn_exit");
        Until(SigninStarted);
    }
}

// A second user speaking the protocol itself; waiting for it runs the client's frames.
public class Peer : IDisposable
{
    readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    /// <summary>
    /// Filled by the reader thread and drained by Expect and Got; any message they skip over is
    /// dropped.
    /// </summary>
    readonly BlockingCollection<JsonObject> inbox = new BlockingCollection<JsonObject>();
    public readonly string account, name;
    public int id;

    public Peer(string account, bool signIn = false)
    {
        this.account = account;
        name = account.ToUpper();
        // Connects straight to the server on loopback, without going through the client.
        socket.Connect("127.0.0.1", 8011);
        new Thread(() =>
        {
            var header = new byte[12];
            // Each frame has a 12-byte header whose first 4 bytes give the body length in network
            // byte order; the other 8 header bytes are ignored here.
            while (Read(header))
            {
                var body = new byte[IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0))];
                if (!Read(body))
                    break;
                inbox.Add(JsonNode.Parse(body).AsObject());
            }
        }) { IsBackground = true }.Start();
        Send(Const.Act.ACT_SIGNUP, new JsonObject { ["account"] = account, ["name"] = name, ["password"] = "password1" });
        // By default the Peer only signs up, so new Peer(account).Dispose() simply registers an
        // account with password1.
        Expect(Const.Act.ACT_ACKSIGNUP);
        if (signIn)
            SignIn();
    }

    public Peer SignIn()
    {
        Send(Const.Act.ACT_SIGNIN, new JsonObject { ["account"] = account, ["password"] = "password1" });
        id = (int)Expect(Const.Act.ACT_ACKSIGNIN)["id"];
        return this;
    }

    bool Read(byte[] buffer)
    {
        try
        {
            // Loops because Receive can return fewer bytes than asked for. A return of 0 means the
            // other side closed, and any exception, such as after Dispose, also ends reading.
            for (int got = 0, n; got < buffer.Length; got += n)
            {
                if ((n = socket.Receive(buffer, got, buffer.Length - got, SocketFlags.None)) == 0)
                    return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Send(Const.Act act, JsonObject msg)
    {
        msg["act"] = (int)act;
        byte[] body = Encoding.UTF8.GetBytes(msg.ToJsonString());
        // A 30-byte body, for example, gives a 42-byte frame with 00 00 00 1E in the first four
        // bytes and zeros in the next eight.
        var buffer = new byte[12 + body.Length];
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).CopyTo(buffer, 0);
        body.CopyTo(buffer, 12);
        socket.Send(buffer);
    }

    // The next message of that act (with that text), skipping others.
    public JsonObject Expect(Const.Act act, string text = null)
    {
        JsonObject found = null;
        ClientTest.Until(() =>
        {
            // Messages taken before the match are discarded. If none matches within Until's
            // default 5 seconds, the test fails.
            while (found == null && inbox.TryTake(out JsonObject msg))
                found = (int)msg["act"] == (int)act && (text == null || (string)msg["text"] == text) ? msg : null;
            return found != null;
        });
        return found;
    }

    public bool Got(Const.Act act, double seconds = 1)
    {
        // Runs client frames for the full time before scanning. Messages up to the match are
        // consumed, or all of them if nothing matches.
        ClientTest.Frames(seconds);
        while (inbox.TryTake(out JsonObject msg))
        {
            if ((int)msg["act"] == (int)act)
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Closing the socket ends the reader thread, and the online-count test expects the server
        // to stop counting this user.
        socket.Close();
    }
}
