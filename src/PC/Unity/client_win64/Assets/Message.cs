/*
 * Sidebar entry for one friend or one room, chosen by isRoom and id. It fetches its name lazily
 * and retries while the cache is empty. MessageHint shows an unread mark and moves the entry
 * toward the top, and friend entries show online state. Clicking an entry restores the previously
 * open entry's colour, greys its own, and opens or rebuilds ChatView for its conversation.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LitJson;

public class Message : MonoBehaviour
{
    public GameObject hint;
    public int id;
    public bool isRoom;
    public TextMeshProUGUI uname;
    public TextMeshProUGUI text;
    public TextMeshProUGUI statetmp;
    public Image background;
    public Image icon;
    bool nameReq;

    // Start is called before the first frame update
    void Start()
    {
        nameReq = false;
        // Room entries never show a state label and keep a plain white icon.
        if(isRoom)
        {
            statetmp.text = "";
            icon.color = new Color(1,1,1);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(uname.text == "" && !nameReq)
        {
            nameReq = true;
            Invoke("SetName",0.3f);
        }
    }

    void SetName()
    {
        // Rooms read the room-name cache and friends read the user-name cache. If the name is
        // still empty, it is requested and nameReq is cleared so Update tries again.
        if(isRoom)
        {
            uname.text = Const.GetRoomname(id);
            if(uname.text == "")
            {
                nameReq = false;
                Client.GetRoomName(id);
                return;
            }
        }else
        {
            uname.text = Const.Getname(id);
            if(uname.text == "")
            {
                nameReq = false;
                Client.GetName(id);
            }
        }
    }

    public void OnClick()
    {
        hint.SetActive(false);
        // This still reads ChatView's old id, because OpenChatView changes it only afterwards.
        if(ChatView.self.gameObject.activeSelf)
        {
            if(!ChatView.self.isRoom)
                Siderbar.self.friends[ChatView.self.id].background.color = Const.messageColor;
            else
                Siderbar.self.rooms[ChatView.self.id].background.color = Const.messageColor;
        }
        background.color = Color.gray;
        OpenChatView();
    }

    public void MessageHint()
    {
        // Rooms with a positive id move to sibling index 1, just under the first child; friends
        // and room 0 move to the very top.
        if(isRoom && id > 0)
        {
            transform.SetSiblingIndex(1);
        }else
        {
            transform.SetAsFirstSibling();
        }
        hint.SetActive(true);
    }

    public void SetFriState(Const.UserState state)
    {
        // Room entries ignore state, and states other than offline and online leave the display
        // unchanged.
        if(isRoom) return;
        switch(state)
        {
            case Const.UserState.OFFLINE:
                statetmp.text = "离线";
                statetmp.color = new Color(179f/255, 179f/255, 179f/255);
                icon.color = new Color(38f/255, 38f/255, 41f/255);
                break;
            case Const.UserState.ONLINE:
                statetmp.text = "在线";
                statetmp.color = new Color(161f/255,1,0);
                icon.color = new Color(1,1,1);
                break;
            default:
                break;
        }
    }
    
    private void OpenChatView()
    {
        InformationBox.self.resboard.SetActive(false);
        ChatView.self.information.SetActive(false);
        // Reopening the same conversation rebuilds it only when the panel is hidden, so an open
        // view is not wiped.
        if(ChatView.self.isRoom == isRoom && ChatView.self.id == id)
        {
            if(!ChatView.self.gameObject.activeSelf)
            {
                ChatView.self.FlushAllView();
                ChatView.self.gameObject.SetActive(true);
            }
            return;
        }
        
        // isRoom and id must be set before FlushAllView, because it reads both to pick logs and
        // members.
        ChatView.self.isRoom = isRoom;
        ChatView.self.id = id;
        ChatView.self.FlushAllView();
        ChatView.self.gameObject.SetActive(true);
        // Puts keyboard focus in the input field so the user can type straight away.
        Client.es.SetSelectedGameObject(ChatView.self.inputField.gameObject);
    }
}
