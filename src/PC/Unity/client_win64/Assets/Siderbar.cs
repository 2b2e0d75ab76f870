/*
 * Builds the chat sidebar when its object wakes. It makes a list item for room 0 first, then one
 * for each entry of the signed-in user's friList and roomList, each an instance of a prefab placed
 * under its content object and kept in a dictionary by id; self points at the sidebar that woke
 * last.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class Siderbar : MonoBehaviour
{
    public static Siderbar self;
    public GameObject friendItem;
    public GameObject roomItem;
    public GameObject friendContent;
    public GameObject roomContent;
    public TextMeshProUGUI onlineCnt;
    public Dictionary<int, Message> friends = new Dictionary<int, Message>();
    public Dictionary<int, Message> rooms = new Dictionary<int, Message>();

    void Awake()
    {
        self = this;
        AddRoomItem(0, Const.GetRoomname(0));
        foreach(string key in Client.userData["friList"].Keys)
        {
            // Keys are parsed as ints, so a non-numeric key throws and stops the rest of Awake.
            AddFriendItem(int.Parse(key), Client.userData["friList"][key].ToString());
        }
        foreach(string key in Client.userData["roomList"].Keys)
        {
            AddRoomItem(int.Parse(key), Client.userData["roomList"][key].ToString());
        }
    }

    public void AddFriendItem(int id, string name)
    {
        Const.Setname(id, name);
        // Only friend items feed Const's name cache; AddRoomItem leaves the room-name cache as it
        // is.
        friends[id] = AddItem(friendItem, friendContent, id, name, false);
    }

    public void AddRoomItem(int id, string name)
    {
        rooms[id] = AddItem(roomItem, roomContent, id, name, true);
    }

    Message AddItem(GameObject prefab, GameObject content, int id, string name, bool isRoom)
    {
        // Another call with an id already present makes a new item, and the dictionary then holds
        // the newest one.
        Message item = Instantiate(prefab, content.transform).GetComponent<Message>();
        item.id = id;
        item.isRoom = isRoom;
        item.uname.text = name;
        return item;
    }

    public void SetOnlineCnt(int cnt)
    {
        onlineCnt.text = cnt.ToString();
    }
}
