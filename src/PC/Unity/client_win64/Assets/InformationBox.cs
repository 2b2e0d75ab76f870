/*
 * Profile popup for one user. Member and OneChat open it after setting isFri and id; isAdmin comes
 * from ChatView's member loading. They then call Init, which picks the action buttons and asks
 * Client for the user's status. SetStatus fills the fields when a reply for the same id arrives.
 * Each action button shows the result board and sends one JSON request, and room actions take the
 * room id from ChatView.self.
 */
using TMPro;
using UnityEngine;
using LitJson;

public class InformationBox : MonoBehaviour
{
    public static InformationBox self;
    public TextMeshProUGUI uname;
    public TextMeshProUGUI account;
    public TextMeshProUGUI uid;
    public TextMeshProUGUI email;
    public TextMeshProUGUI createtime;
    public TextMeshProUGUI lastsignin;
    public GameObject btn_add;
    public GameObject btn_del;
    public GameObject btn_remove;
    public GameObject btn_delroom;
    public GameObject resboard;

    public bool isFri;
    public bool isAdmin;
    public int id;

    void Awake()
    {
        // Assigned in Awake, so self exists as soon as the object is loaded, before any Start
        // runs.
        self = this;
    }

    public void Init()
    {
        resboard.SetActive(false);
        btn_delroom.SetActive(false);
        Client.GetStatus(id);
        // On the user's own profile, no friend or remove buttons show, and delete-room shows only
        // for the admin. On other profiles, add or delete follows the friendship, and
        // remove-member needs admin rights.
        if(id == (int)Client.userData["id"])
        {
            btn_add.SetActive(false);
            btn_del.SetActive(false);
            btn_remove.SetActive(false);
            if(isAdmin) btn_delroom.SetActive(true);
        }else
        {
            btn_add.SetActive(!isFri);
            btn_del.SetActive(isFri);
            btn_remove.SetActive(isAdmin);
        }
    }

    public void SetStatus(ref JsonData json)
    {
        // A status reply for a different id is ignored, so a late reply for a previously opened
        // user does not overwrite the fields.
        if((int)json["id"] != id) return;
        uname.text = json["name"].ToString();
        account.text = json["account"].ToString();
        email.text = json["email"].ToString();
        uid.text = json["id"].ToString();
        createtime.text = json["createtime"].ToString();
        lastsignin.text = json["lastsignin"].ToString();
    }

    public void OnAddFriPress()
    {
        print("addfri");
        resboard.SetActive(true);
        Client.AddFriAID(id);
    }

    public void OnDelFriPress()
    {
        resboard.SetActive(true);
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_REMOVEF;
        json["id"] = id;
        Client.WriteMessage(json.ToJson());
    }

    public void OnDelRoomPress()
    {
        // Deleting a room does nothing unless the open chat is a room.
        if(!ChatView.self.isRoom) return;
        resboard.SetActive(true);
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_DELROOM;
        json["rid"] = ChatView.self.id;
        Client.WriteMessage(json.ToJson());
    }

    /// <summary>
    /// Removes the profile's user from the room currently open in ChatView.
    /// </summary>
    public void OnRemovePress()
    {
        resboard.SetActive(true);
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_REMOVEM;
        json["uid"] = id;
        json["rid"] = ChatView.self.id;
        Client.WriteMessage(json.ToJson());
    }

    public void OnClosePress()
    {
        OnResboardClose();
        ChatView.self.information.SetActive(false);
    }

    public void OnResboardClose()
    {
        resboard.SetActive(false);
    }
}
