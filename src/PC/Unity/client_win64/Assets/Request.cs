/*
 * One pending friend request or room-join request in the request list. Accepting or refusing
 * removes the request from the stored request JSON and destroys the item, and accepting also sends
 * the approval to the server. Friend requests are keyed by uid in json["fri"]; room requests are
 * [uid, rid] pairs in the json["room"] array.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using LitJson;

public class Request : MonoBehaviour
{
    public TextMeshProUGUI uname;
    public TextMeshProUGUI text;
    public int uid;
    public int rid;
    public bool isRoom;

    // Start is called before the first frame update
    void Start()
    {
        // If no name was given, it is filled from the cache once after 0.5 s and may still be
        // empty.
        if(uname.text.Length == 0)
        {
            Invoke("SetName",0.5f);
        }
    }

    void SetName()
    {
        uname.text = Const.Getname(uid);
    }

    public void OnAcceptPress()
    {
        JsonData json = Const.GetRequest();

        if(!isRoom)
        {
            json["fri"].Remove(uid.ToString());

            JsonData msg = new JsonData();
            msg["act"] = (int)Const.Act.ACT_ADDFB;
            msg["id"] = uid;
            Client.WriteMessage(msg.ToJson());

            // The new friend gets a sidebar entry with an unread hint, and is added to friList so
            // that ChatView accepts their messages.
            if(!Siderbar.self.friends.ContainsKey(uid))
            {
                Siderbar.self.AddFriendItem(uid,uname.text);
                Siderbar.self.friends[uid].MessageHint();
            }
            Client.userData["friList"][uid.ToString()] = uname.text;
        }else
        {
            for(int i = 0; i < json["room"].Count; i++)
            {
                // Removes only the first pair matching both uid and rid; the break matters because
                // RemoveAt shifts the later indices.
                if((int)json["room"][i][0] == uid && (int)json["room"][i][1] == rid)
                {
                    ((IList)json["room"]).RemoveAt(i);
                    break;
                }
            }

            JsonData msg = new JsonData();
            msg["act"] = (int)Const.Act.ACT_ADDRB;
            msg["uid"] = uid;
            msg["rid"] = rid;
            Client.WriteMessage(msg.ToJson());
        }

        // The updated request data is saved before the item is destroyed.
        Const.SetRequest(json);

        Destroy(gameObject);
    }

    public void OnRefusePress()
    {
        JsonData json = Const.GetRequest();
        if(!isRoom)
        {
            json["fri"].Remove(uid.ToString());
        }else
        {
            for(int i = 0; i < json["room"].Count; i++)
            {
                if((int)json["room"][i][0] == uid && (int)json["room"][i][1] == rid)
                {
                    ((IList)json["room"]).RemoveAt(i);
                    break;
                }
            }
        }
        Const.SetRequest(json);
        Destroy(gameObject);
    }
}
