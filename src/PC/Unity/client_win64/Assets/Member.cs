/*
 * One entry in the chat member list; clicking it opens the profile popup for its id. While its
 * name is empty, Update schedules SetName after 0.3 s. SetName reads the cached name and, if it is
 * still empty, asks Client for it and clears nameReq so the check repeats. SetAdmin tints the
 * entry for the room admin.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Member : MonoBehaviour
{
    public int id;
    public TextMeshProUGUI uname;

    bool nameReq;

    public void OnClick()
    {
        ChatView.self.information.SetActive(true);
        InformationBox.self.isFri = Client.userData["friList"].ContainsKey(id.ToString());
        InformationBox.self.id = id;
        InformationBox.self.Init();
    }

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
        uname.text = Const.Getname(id);
        if(uname.text == "")
        {
            nameReq = false;
            Client.GetName(id);
        }
    }

    public void SetAdmin()
    {
        GetComponent<Image>().color = new Color(0xfa/255f, 0xad/255f, 0x8/255f);
    }
}
