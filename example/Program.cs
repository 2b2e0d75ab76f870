// The host's part, as Unity would do it: builds the two scenes' objects from the client's classes, with each
// public field wired as a scene would, runs the frame loop and takes a user's typed actions from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    public static void Main()
    {
        // Register has to run first, because LoadScene(0) builds whatever method it stored at
        // index 0.
        Register();
        SceneManager.LoadScene(0);
        // Two frames pass after the load before any input is taken.
        Engine.Frame();
        Engine.Frame();
        // Standard input is read on its own thread because Console.ReadLine blocks. The loop below
        // only polls the collection, so frames keep running while nobody types.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Add(line);
            // At the end of input a "quit" is queued, so a script piped in ends the program after
            // its last action instead of running frames forever.
            lines.Add("quit");
        }) { IsBackground = true }.Start();
        // MinValue means no wait is pending. Wait moves it into the future, and until that time
        // queued lines stay where they are while frames still run.
        DateTime resume = DateTime.MinValue;
        while (true)
        {
            // TryTake doesn't block, so when no line is waiting the loop goes straight on to the
            // next frame. At most one action is taken per frame.
            if (DateTime.Now >= resume && lines.TryTake(out string line))
            {
                // With the limit of three parts, everything after the second word stays whole:
                // "type chatview/input hello there" gives "type", "chatview/input" and "hello
                // there".
                string[] w = line.Trim().Split(' ', 3);
                // The third word is read as a count, else 1: "click room 2" gives 2, while "click
                // room" and "click room x" give 1. Only click uses it.
                int n = w.Length > 2 && int.TryParse(w[2], out int i) ? i : 1;
                // Each action returns what to print: "" on success or for a blank line, an error
                // line, or null for quit. A "wait" whose seconds don't parse, and any action that
                // needs a name but has none, fall through to the usage line.
                string said = w[0] switch
                {
                    "type" when w.Length > 1 => Type(w[1], w.Length > 2 ? w[2] : ""),
                    "toggle" when w.Length > 1 => Toggle(w[1]),
                    "click" when w.Length > 1 => Click(w[1], n),
                    "key" when w.Length > 1 => Key(w[1]),
                    "wait" when w.Length > 1 && double.TryParse(w[1], out double s) => Wait(s, ref resume),
                    "show" => Show(),
                    "quit" => null,
                    "" => "",
                    _ => "actions: type NAME TEXT | toggle NAME | click NAME [N] | key tab|enter | wait SECONDS | show | quit\n",
                };
                // Null comes only from "quit", whether typed or queued at the end of input.
                if (said == null)
                    Environment.Exit(0);
                Console.Write(said);
            }
            // A frame runs on every pass, with or without an action, and the sleep leaves about 15
            // ms between frames.
            Engine.Frame();
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Index 0 is the sign-in scene and index 1 the main one.
    /// </summary>
    public static void Register()
    {
        SceneManager.scenes[0] = SigninScene;
        SceneManager.scenes[1] = MainScene;
    }

    static string Wait(double seconds, ref DateTime resume)
    {
        // Wait only sets the time, and Main holds later lines back until it has passed: "wait 2"
        // lets actions go on about two seconds later.
        resume = DateTime.Now.AddSeconds(seconds);
        return "";
    }

    // Scene 0: the client, the sign-in and sign-up forms, the connection alert and the two alert boxes.
    static void SigninScene()
    {
        var client = Make("client");
        client.AddComponent<Client>();
        client.AddComponent<PlayerInput>();

        var signin = Make("signin").AddComponent<Signin>();
        // The sign-up form starts inactive, so only sign-in shows at first, and Find can't reach
        // the sign-up fields until that form is activated.
        var signup = Make("signup", null, false).AddComponent<Signup>();
        // Each field is given its form's select and deselect handlers.
        signin.account = Field("account", signin, signin.OnAccountSelect, signin.OnAccountDesSelect);
        signin.password = Field("password", signin, signin.OnPasswordSelect, signin.OnPasswordDesSelect);
        signin.alerta = Text("alerta", signin);
        signin.alertb = Text("alertb", signin);
        signin.remember = Make("remember", signin).AddComponent<Toggle>();
        // The handler is assigned directly. Host.Toggle flips isOn before calling it, so the
        // handler sees the new value.
        signin.remember.onValueChanged = signin.OnRememberChange;
        signin.btn_signin = Button("btn_signin", signin, signin.OnSigninPress);
        Button("btn_register", signin, signin.OnRegisterClick);
        // The two forms hold each other's objects (see signup.signinForm below).
        signin.signupForm = signup.gameObject;
        signin.alertform = Make("signin_failed");
        Text("text", signin.alertform, "登录失败：账号或密码错误");
        // Alert_Signin sits on the alert object itself and its handler on that alert's own btn_ok,
        // so "signin_failed/btn_ok" reaches it, apart from the other btn_ok objects.
        Button("btn_ok", signin.alertform, signin.alertform.AddComponent<Alert_Signin>().OnbtnPress);

        signup.account = Field("account", signup, signup.OnAccountSelect, signup.OnAccountDesSelect);
        signup.nickname = Field("nickname", signup, signup.OnNicknameSelect, signup.OnNicknameDesSelect);
        signup.password = Field("password", signup, signup.OnPasswordSelect, signup.OnPasswordDesSelect);
        signup.alerta = Text("alerta", signup);
        signup.alertb = Text("alertb", signup);
        signup.alertc = Text("alertc", signup);
        signup.btn_signup = Button("btn_signup", signup, signup.OnSignupPress);
        // The back link is a text with a Button added to it, so it can be clicked as "btn_back"
        // and Show still prints its text.
        signup.backSignin = Text("btn_back", signup, "返回登录");
        signup.backSignin.gameObject.AddComponent<Button>().onClick = signup.OnBackClick;
        signup.signinForm = signin.gameObject;
        signup.alertform = Make("signup_failed");
        Text("text", signup.alertform, "注册失败：账号已存在");
        Button("btn_ok", signup.alertform, signup.alertform.AddComponent<Alert_Signup>().OnbtnPress);

        var alert = Make("conalert").AddComponent<ConAlert>();
        // Each form gets a CanvasGroup that is handed to the alert. While one of them is not
        // interactable, Usable refuses every click, typing and toggle anywhere under that form.
        alert.signin = signin.gameObject.AddComponent<CanvasGroup>();
        alert.signup = signup.gameObject.AddComponent<CanvasGroup>();
        // The box is a child of the alert's object, so the box and its reconnect button show only
        // while that object is active.
        alert.box = Make("box", alert);
        Text("text", alert.box, "无法连接服务器");
        Button("btn_reconnect", alert.box, alert.Reconnect);
    }

    // Scene 1: the menu, the friend and room lists, the chat with its members, the info box, the search and
    // create bars and the request area. Prefabs wait under an inactive holder.
    static void MainScene()
    {
        // Templates under this inactive holder never appear in Screen, Find or Show, because Walk
        // stops at an inactive object. They reach the scripts only through the fields set below.
        var prefabs = Make("prefabs", null, false);

        var menu = Make("menu").AddComponent<Menu>();
        menu.uname = Text("uname", menu);
        Button("btn_search", menu, menu.OnSearchClick);
        Button("btn_create", menu, menu.OnCreateClick);
        Button("btn_exit", menu, menu.OnExitPress);
        // The disconnect notice is a child of the menu and is active at start.
        menu.conAlert = Make("conalert", menu);
        Text("text", menu.conAlert, "与服务器的连接已断开");

        // The search bar starts inactive, and so does its result board. The menu holds the bar's
        // object.
        var search = Make("searchbar", null, false).AddComponent<Searchbar>();
        search.inputField = Field("input", search);
        Button("btn_addfriend", search, search.AddFriend);
        Button("btn_addroom", search, search.AddRoom);
        Button("btn_close", search, search.OnClosePress);
        search.resboard = Make("resboard", search, false);
        search.hint = Text("hint", search.resboard);
        Button("btn_ok", search.resboard, search.ResBoardClose);
        menu.searchbar = search.gameObject;

        var create = Make("createbar", null, false).AddComponent<Createbar>();
        create.inputField = Field("input", create);
        Button("btn_create", create, create.CreateRoom);
        Button("btn_close", create, create.OnClosePress);
        create.resboard = Make("resboard", create, false);
        create.hint = Text("hint", create.resboard);
        Button("btn_ok", create.resboard, create.ResBoardClose);
        menu.createbar = create.gameObject;

        // The friend and room entry templates both come from Item.
        var siderbar = Make("siderbar").AddComponent<Siderbar>();
        siderbar.onlineCnt = Text("online", siderbar);
        siderbar.friendContent = Make("friends", siderbar);
        siderbar.roomContent = Make("rooms", siderbar);
        siderbar.friendItem = Item("friend", prefabs);
        siderbar.roomItem = Item("room", prefabs);

        var chat = Make("chatview").AddComponent<ChatView>();
        chat.viewPort = Make("viewport", chat);
        chat.viewField = Make("messages", chat.viewPort);
        chat.memberContent = Make("members", chat);
        chat.inputField = Field("input", chat);
        Button("btn_send", chat, chat.OnSendPress);
        Button("btn_close", chat, chat.OnClosePress);
        chat.chatLeft = Bubble("left", prefabs);
        chat.chatRight = Bubble("right", prefabs);
        // The member template has a name text, an Image and a Button that calls Member.OnClick.
        // The tests tell the admin's entry apart by that Image's colour.
        var member = Make("member", prefabs).AddComponent<Member>();
        member.uname = Text("uname", member);
        member.gameObject.AddComponent<Image>();
        member.gameObject.AddComponent<Button>().onClick = member.OnClick;
        chat.member = member.gameObject;
        var roomInfo = Make("roominfo", prefabs).AddComponent<RoomMessage>();
        roomInfo.rid = Text("rid", roomInfo);
        chat.roomMessage = roomInfo.gameObject;
        // The hint board is a root object that starts inactive, so "hintboard/hint" resolves only
        // while the board is shown.
        chat.hintboard = Make("hintboard", null, false);
        chat.hint = Text("hint", chat.hintboard);
        Button("btn_ok", chat.hintboard, chat.CloseHint);

        var info = Make("information").AddComponent<InformationBox>();
        info.uname = Text("name", info);
        info.account = Text("account", info);
        info.uid = Text("id", info);
        info.email = Text("email", info);
        info.createtime = Text("createtime", info);
        info.lastsignin = Text("lastsignin", info);
        // The box gets its four action buttons as GameObjects rather than as Buttons.
        info.btn_add = Button("btn_add", info, info.OnAddFriPress).gameObject;
        info.btn_del = Button("btn_del", info, info.OnDelFriPress).gameObject;
        info.btn_remove = Button("btn_remove", info, info.OnRemovePress).gameObject;
        info.btn_delroom = Button("btn_delroom", info, info.OnDelRoomPress).gameObject;
        Button("btn_close", info, info.OnClosePress);
        info.resboard = Make("resboard", info, false);
        Text("text", info.resboard, "已发送");
        Button("btn_ok", info.resboard, info.OnResboardClose);
        chat.information = info.gameObject;

        var area = Make("requests").AddComponent<RequestArea>();
        area.animator = area.gameObject.AddComponent<Animator>();
        area.content = Make("content", area);
        var request = Make("request", prefabs).AddComponent<Request>();
        request.uname = Text("uname", request);
        request.text = Text("text", request);
        Button("btn_accept", request, request.OnAcceptPress);
        Button("btn_refuse", request, request.OnRefusePress);
        area.request = request.gameObject;
    }

    /// <summary>
    /// Builds one list-entry template, used for both friends and rooms: texts for the name, state
    /// and last message, an unread marker that starts hidden, a background Image and an icon, with
    /// the whole entry working as a button.
    /// </summary>
    static GameObject Item(string name, GameObject parent)
    {
        var item = Make(name, parent).AddComponent<Message>();
        item.uname = Text("uname", item);
        item.statetmp = Text("state", item);
        item.text = Text("text", item);
        item.hint = Make("unread", item, false);
        item.background = item.gameObject.AddComponent<Image>();
        item.icon = Make("icon", item).AddComponent<Image>();
        item.gameObject.AddComponent<Button>().onClick = item.OnClick;
        return item.gameObject;
    }

    /// <summary>
    /// Builds one chat-bubble template: name and message texts, the bubble's own RectTransform and
    /// the text's RectTransform, a ContentSizeFitter on the text, and an icon that works as a
    /// button.
    /// </summary>
    static GameObject Bubble(string name, GameObject parent)
    {
        var chat = Make(name, parent).AddComponent<OneChat>();
        chat.selfRect = chat.GetComponent<RectTransform>();
        chat.uname = Text("uname", chat);
        chat.text = Text("text", chat);
        chat.bubbleRect = chat.text.GetComponent<RectTransform>();
        chat.contentSizeFitter = chat.text.gameObject.AddComponent<ContentSizeFitter>();
        chat.icon = Make("icon", chat).AddComponent<Image>();
        chat.icon.gameObject.AddComponent<Button>().onClick = chat.OnIconClick;
        return chat.gameObject;
    }

    static GameObject Make(string name, object parent = null, bool active = true)
    {
        var go = new GameObject(name);
        // The parent may be a GameObject, a Component (whose object's transform is used) or null.
        // Null or any other value leaves the new object at the root. For example, Make("box",
        // alert), with alert a ConAlert, puts box under the alert's object.
        go.transform.SetParent((parent as GameObject)?.transform ?? (parent as Component)?.transform);
        // Activity is set after parenting. An object made with active false also hides every child
        // that is made under it later.
        go.SetActive(active);
        return go;
    }

    static TextMeshProUGUI Text(string name, object parent, string text = "")
    {
        // The text defaults to "", which Show leaves out.
        var t = Make(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static TMP_InputField Field(string name, object parent, Action select = null, Action deselect = null)
    {
        var field = Make(name, parent).AddComponent<TMP_InputField>();
        // Null handlers are stored as given, for the fields that have none wired, such as the
        // search, create and chat inputs.
        field.onSelect = select;
        field.onDeselect = deselect;
        return field;
    }

    static Button Button(string name, object parent, Action onClick)
    {
        var button = Make(name, parent).AddComponent<Button>();
        button.onClick = onClick;
        return button;
    }

    // The active objects in order, each with its path of names.
    static IEnumerable<(GameObject go, string path, int depth)> Screen()
    {
        // Walks depth-first, yielding each object before its children in child order. It yields
        // nothing at an inactive object, so that object's whole subtree is skipped. Paths join
        // names with "/": "searchbar/resboard/btn_ok" comes at depth 2.
        IEnumerable<(GameObject, string, int)> Walk(GameObject go, string path, int depth)
        {
            if (!go.activeInHierarchy)
                yield break;
            yield return (go, path, depth);
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                foreach (var item in Walk(child, path + "/" + child.name, depth + 1))
                    yield return item;
            }
        }
        // Roots come in the order the active scene gives them. ToList walks the whole tree at
        // once, so the list is a picture of the screen at the moment of the call.
        return SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(go => Walk(go, go.name, 0)).ToList();
    }

    // The n-th active object whose path ends with name ("btn_ok", "searchbar/btn_ok", "friend").
    public static GameObject Find(string name, int n = 1)
    {
        // Matching on the whole name after a "/" keeps "btn_ok" from matching "xbtn_ok". n counts
        // from 1 in walk order: Find("room", 2) is the second visible room entry. An n of 0 or
        // less skips nothing, and an n past the last match gives null.
        return Screen().Where(s => s.path == name || s.path.EndsWith("/" + name)).Select(s => s.go).Skip(n - 1).FirstOrDefault();
    }

    static bool Usable(GameObject go)
    {
        // The walk starts at the object itself, so a CanvasGroup on the object counts as well as
        // any on its parents.
        for (Transform t = go.transform; t != null; t = t.parent)
        {
            if (t.GetComponent<CanvasGroup>()?.interactable == false)
                return false;
        }
        // An object without a Button counts as usable when no CanvasGroup blocks it, since null !=
        // false.
        return go.GetComponent<Button>()?.interactable != false;
    }

    public static string Click(string name, int n = 1)
    {
        GameObject go = Find(name, n);
        // Only objects with a Button can be clicked. A text or field of that name gives this
        // message.
        if (go?.GetComponent<Button>() == null)
            return "no button " + name + " " + n + " on screen\n";
        if (!Usable(go))
            return name + " is not interactable\n";
        // The click calls the Button's onClick directly, with no event system in between.
        go.GetComponent<Button>().onClick();
        return "";
    }

    public static string Type(string name, string text)
    {
        GameObject go = Find(name);
        // A blocked field is reported the same way as a missing one.
        if (go?.GetComponent<TMP_InputField>() == null || !Usable(go))
            return "no input field " + name + " to type in\n";
        // The field is selected before its text is set, as a click would select it. The text then
        // replaces the field's whole content rather than adding to it.
        EventSystem.current.SetSelectedGameObject(go);
        go.GetComponent<TMP_InputField>().text = text;
        return "";
    }

    public static string Toggle(string name)
    {
        Toggle toggle = Find(name)?.GetComponent<Toggle>();
        if (toggle == null || !Usable(toggle.gameObject))
            return "no toggle " + name + " on screen\n";
        // isOn flips before the handler runs, and a toggle with no handler only flips.
        toggle.isOn = !toggle.isOn;
        toggle.onValueChanged?.Invoke();
        return "";
    }

    static string Key(string key)
    {
        // Any key other than "tab" presses Return, so "key enter" and "key x" do the same.
        Input.Press(key == "tab" ? KeyCode.Tab : KeyCode.Return);
        return "";
    }

    // What the screen shows: the active objects with their texts, fields, toggles and button states.
    public static string Show()
    {
        var sb = new StringBuilder();
        foreach (var (go, _, depth) in Screen())
        {
            // Each level of depth adds two spaces of indent.
            sb.Append(' ', depth * 2).Append(go.name);
            if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI t && t.text != "")
                sb.Append(": ").Append(t.text);
            if (go.GetComponent<TMP_InputField>() is TMP_InputField f)
                sb.Append(" [").Append(f.text).Append(']');
            if (go.GetComponent<Toggle>() is Toggle toggle)
                sb.Append(toggle.isOn ? " [x]" : " [ ]");
            // && binds tighter than ||. The mark goes on a Button that its own flag or any
            // CanvasGroup above it blocks, or on any object that carries its own CanvasGroup
            // turned off. A blocked form is therefore marked on its own line, but its plain texts
            // are not.
            if (go.GetComponent<Button>() != null && !Usable(go) || go.GetComponent<CanvasGroup>()?.interactable == false)
                sb.Append(" (not interactable)");
            if (go.GetComponent<Image>() is Image image && !image.color.Equals(Color.white))
                sb.Append($" (colour {image.color.r:0.##} {image.color.g:0.##} {image.color.b:0.##})");
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
