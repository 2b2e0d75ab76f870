/*
 * Request list panel. Start creates one Request item for each stored request: friend requests from
 * the json["fri"] object and room requests from the json["room"] pair array. AddRequest handles a
 * new incoming request: it ignores duplicates, creates the item, and appends the request to the
 * stored data. ShowRequest only creates the item. Both put the new item at the top and open the
 * panel through the animator's mouse-in flag, which hover and click also drive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LitJson;

public class RequestArea : MonoBehaviour
{
    public static RequestArea self;
    public GameObject request;
    public GameObject content;
    public Animator animator;

    // Start is called before the first frame update
    void Start()
    {
        self = this;
        JsonData json = Const.GetRequest();

        // json["fri"] maps uid strings to names; for example, {"7":"Ann"} gives ShowRequest(7,
        // "Ann").
        IDictionary dict = (IDictionary)json["fri"];
        foreach(string key in dict.Keys)
        {
            ShowRequest(int.Parse(key), dict[key].ToString());
        }

        for(int i = 0; i < json["room"].Count; i++)
        {
            // Room requests take the applicant's name from the cache, which may be empty; Request
            // then retries once after 0.5 s.
            ShowRequest((int)json["room"][i][0], Const.Getname((int)json["room"][i][0]), (int)json["room"][i][1],true);
        }
    }

    public void OnMouseEnter()
    {
        animator.SetBool("isMouseIn", true);
    }

    public void OnMouseExit()
    {
        animator.SetBool("isMouseIn",false);
    }

    public void OnClick()
    {
        animator.SetTrigger("click");
    }

    public void ShowRequest(int uid, string name, int rid = 0, bool isRoom = false)
    {
        Request request = Instantiate(this.request,content.transform).GetComponent<Request>();
        request.uid = uid;
        request.rid = rid;
        request.uname.text = name;
        request.isRoom = isRoom;
        request.gameObject.transform.SetAsFirstSibling();
        request.transform.SetAsFirstSibling();
        OnMouseEnter();
        if(!isRoom)
            request.text.text = "交个朋友吧！";
        else
            request.text.text = "申请加入群  " + Siderbar.self.rooms[rid].uname.text;
    }

    public void AddRequest(int uid, string name, int rid = 0,bool isRoom = false)
    {
        JsonData json = Const.GetRequest();

        // Friend duplicates are matched by uid, and room duplicates by the exact (uid, rid) pair,
        // so one user asking to join two rooms gives two entries.
        if(!isRoom && json["fri"].ContainsKey(uid.ToString())) return;
        if(isRoom)
        {
            for(int i = 0; i < json["room"].Count; i++)
            {
                if((int)json["room"][i][0] == uid && (int)json["room"][i][1] == rid) return;
            }
        }

        Request request = Instantiate(this.request,content.transform).GetComponent<Request>();
        request.uid = uid;
        request.rid = rid;
        request.uname.text = name;
        request.isRoom = isRoom;
        request.gameObject.transform.SetAsFirstSibling();
        request.transform.SetAsFirstSibling();
        OnMouseEnter();

        if(!isRoom)
        {
            request.text.text = "交个朋友吧！";
            json["fri"][uid.ToString()] = name;
        }else
        {
            request.text.text = "申请加入群  " + Siderbar.self.rooms[rid].uname.text;
            // Stored as [uid, rid], the same shape that Request matches when it removes an entry.
            JsonData pair = new JsonData();
            pair.Add(uid);
            pair.Add(rid);
            json["room"].Add(pair);
        }

        Const.SetRequest(json);
    }
}
