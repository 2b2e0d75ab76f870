/*
 * Drives the one chat panel, which shows either a friend conversation or a room conversation,
 * chosen by isRoom and id. Other components reach it through the static self. They set id and
 * isRoom, then call FlushAllView, which rebuilds the message bubbles from stored logs and rebuilds
 * the member list. OnSendPress writes a JSON request to Client; friend messages are also logged
 * and drawn locally at once, while room messages are not added here. Each added bubble raises
 * toBottomTrigger, and Update turns that into a delayed scroll to the newest message.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LitJson;
using UnityEngine.SceneManagement;

public class ChatView : MonoBehaviour
{
    /// <summary>
    /// Assigned in Start; Message, Member, OneChat and InformationBox use it as the single shared
    /// instance.
    /// </summary>
    public static ChatView self;
    public GameObject chatLeft;
    public GameObject chatRight;
    public GameObject viewField;
    public GameObject viewPort;
    public GameObject information;
    public GameObject memberContent;
    public GameObject member;
    public GameObject roomMessage;
    public GameObject hintboard;
    public TMP_InputField inputField;
    public TextMeshProUGUI hint;

    /// <summary>
    /// With isRoom false, id is the friend's user id; with isRoom true it is a room id, and room 0
    /// is handled without a member list or admin (see FlushAllView).
    /// </summary>
    public bool isRoom;
    public int id;

    RectTransform rectViewField;
    RectTransform rectViewPort;

    /// <summary>
    /// Raised whenever a bubble is added. Update clears it and schedules one ViewToBottom, so
    /// several bubbles added in one frame cause a single scroll.
    /// </summary>
    bool toBottomTrigger;

    // Start is called before the first frame update
    void Start()
    {
        self = this;
        toBottomTrigger = false;
        rectViewField = viewField.GetComponent<RectTransform>();
        rectViewPort = viewPort.GetComponent<RectTransform>();

        information.SetActive(false);
        // The panel hides itself after caching its rects, so it stays closed until a Message entry
        // opens it.
        gameObject.SetActive(false);
    }

    // Update is called once per frame
    void Update()
    {
        if(toBottomTrigger)
        {
            toBottomTrigger = false;
            // The delay lets layout resize the content rect for new bubbles before ViewToBottom
            // reads its height.
            Invoke("ViewToBottom", 0.3f);
        }

        ButtonCheck();
    }

    void ButtonCheck()
    {
        // Enter sends only while the scene with build index 1 is active.
        if(SceneManager.GetActiveScene().buildIndex != 1) return;

        if(PlayerInput.instance.enter.Down || PlayerInput.instance.enter1.Down)
        {
            OnSendPress();
        }
    }

    #region MessageFun

    public void OnSendPress()
    {
        // Empty text, or text over 4000 characters, is dropped silently and the input keeps its
        // text.
        if(inputField.text == "") return;
        if(inputField.text.Length > 4000) return;
        JsonData json = new JsonData();
        json["id"] = id;
        json["text"] = inputField.text;

        if(isRoom)
        {
            json["act"] = (int)Const.Act.ACT_CHATR;
            json["name"] = Client.userData["name"];
            Client.WriteMessage(json.ToJson());
        }else
        {
            json["act"] = (int)Const.Act.ACT_CHATF;
            Client.WriteMessage(json.ToJson());
            // The friend message is echoed locally with sender 0, which FlushOneMessage draws as a
            // right-hand bubble under the user's own name.
            Client.LogMessage(id,0,inputField.text,false);

            FlushOneMessage(inputField.text, 0);
            Siderbar.self.friends[id].text.text = inputField.text;
        }

        inputField.text = "";
    }

    public void FlushAllView()
    {
        RectTransform rectField = viewField.GetComponent<RectTransform>();
        // Resets the scroll position to the top before the content is rebuilt.
        rectField.localPosition = new Vector3(rectField.localPosition.x, 0, rectField.localPosition.z);
        // Destroy is deferred to the end of the frame, so childCount and the indices stay valid
        // during this loop.
        for(int i = 0; i < viewField.transform.childCount; i++)
        {
            Destroy(viewField.transform.GetChild(i).gameObject);
        }

        for(int i = 0; i < memberContent.transform.childCount; i++)
        {
            Destroy(memberContent.transform.GetChild(i).gameObject);
        }

        JsonData logs;
        if(!isRoom)
        {
            logs = Const.GetFriendChatLogByID(id);
            // A friend chat's member list holds only that friend.
            Member member = Instantiate(this.member,memberContent.transform).GetComponent<Member>();
            member.id = id;
            member.uname.text = Const.Getname(id);
        }else
        {
            logs = Const.GetRoomChatLogByID(id);
        }

        // Each log entry has the form "sender.text". For example, "42.hi" gives sender 42 and text
        // "hi". Entries with no dot, or with a dot at index 0, are skipped, and a non-numeric
        // prefix makes int.Parse throw.
        for(int i = 0; i < logs.Count; i++)
        {
            string message = logs[i].ToString();
            int j = message.IndexOf('.');
            if(j > 0)
            {
                int sender = int.Parse(message.Substring(0,j));
                FlushOneMessage(message.Substring(j+1),sender);
            }
        }

        // Friend chats and room 0 get no member list and clear the admin flag.
        if(!isRoom || id == 0)
        {
            InformationBox.self.isAdmin = false;
           return; 
        }

        Instantiate(roomMessage,memberContent.transform);

        // If the member list for this room is not cached, it is requested from Client; otherwise
        // it is built now.
        if(!Client.userData["memberList"].ContainsKey(id.ToString()))
        {
            Client.GetMember(id);
        }else
        {
            LoadMembers(id);
        }
    }

    /// <summary>
    /// Builds member items from userData memberList[rid], where each entry is [uid, name], and
    /// caches each name. The first entry is marked as admin and decides InformationBox.isAdmin. A
    /// rid that no longer matches the open chat is ignored, so a late list for another room does
    /// nothing.
    /// </summary>
    public void LoadMembers(int rid)
    {
        if(rid != id) return;

        for(int i = 0; i < Client.userData["memberList"][rid.ToString()].Count; i++)
        {
            Member member = Instantiate(this.member,memberContent.transform).GetComponent<Member>(); 
            member.id = (int)Client.userData["memberList"][rid.ToString()][i][0];
            member.uname.text = Client.userData["memberList"][rid.ToString()][i][1].ToString();
            Const.Setname(member.id,member.uname.text);
            
            if(i == 0)
            {
                member.SetAdmin();
                InformationBox.self.isAdmin = member.id == (int)Client.userData["id"];
            }
        }
    }

    /// <summary>
    /// Appends one member item, but only if rid is still the open room.
    /// </summary>
    public void AddMembers(int rid,int uid,string uname)
    {
        if(rid != id) return;

        Member member = Instantiate(this.member,memberContent.transform).GetComponent<Member>(); 
        member.id = uid;
        member.uname.text = uname;
        this.member.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Sender 0 is the local user and gets a right-hand bubble. In a friend chat, senders missing
    /// from friList are dropped. In a room, the user's own id goes right and everyone else goes
    /// left. The sidebar preview is updated as well; room previews read "name : message".
    /// </summary>
    public void FlushOneMessage(string message, int sender)
    {
        OneChat chat;
        if(sender != 0)
        {
            if(!isRoom && !Client.userData["friList"].ContainsKey(sender.ToString())) return;
            
            if(isRoom && sender == (int)Client.userData["id"])
            {
                chat = Instantiate(chatRight, viewField.transform).GetComponent<OneChat>();
            }else
            {
                chat = Instantiate(chatLeft, viewField.transform).GetComponent<OneChat>();
            }
            chat.uname.text = Const.Getname(sender);
        }else
        {
            chat = Instantiate(chatRight, viewField.transform).GetComponent<OneChat>();
            chat.uname.text = Client.userData["name"].ToString();
        }

        chat.id = sender;
        toBottomTrigger = true;
        chat.text.text = message;

        if(!isRoom)
            Siderbar.self.friends[id].text.text = message;
        else
            Siderbar.self.rooms[id].text.text = Const.Getname(sender) + " : " + message;
    }

    /// <summary>
    /// Scrolls so the bottom of the content lines up with the viewport. For example, content 900
    /// high in a 600 viewport gives y = 300. Content shorter than the viewport is not moved.
    /// </summary>
    public void ViewToBottom()
    {
        if(rectViewField.rect.height < rectViewPort.rect.height) return;
        Vector3 geom = rectViewField.localPosition;
        geom.y = rectViewField.rect.height - rectViewPort.rect.height;
        viewField.GetComponent<RectTransform>().localPosition = geom;
    }

    public void OnClosePress()
    {
        // Restores the sidebar entry's normal colour, undoing the grey set when Message opened it.
        if(!isRoom)
            Siderbar.self.friends[id].background.color = Const.messageColor;
        else
            Siderbar.self.rooms[id].background.color = Const.messageColor;
        gameObject.SetActive(false);
    }

    public void CloseHint()
    {
        hintboard.SetActive(false);
    }

    #endregion
}
