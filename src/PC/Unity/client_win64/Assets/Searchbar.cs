/*
 * Search panel for sending a friend request by account or a join request by room number. Each
 * action sends one JSON request through Client and opens the result board with a pending hint,
 * which ResBoardClose hides.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using TMPro;

public class Searchbar : MonoBehaviour
{
    public static Searchbar self;
    public GameObject resboard;
    public TMP_InputField inputField;
    public TextMeshProUGUI hint;

    // Start is called before the first frame update
    void Start()
    {
        self = this;
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OnClosePress()
    {
        gameObject.SetActive(false);
    }

    public void ResBoardClose()
    {
        resboard.SetActive(false);
    }

    public void AddFriend()
    {
        if(inputField.text == "") return;

        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_ADDFA;
        json["account"] = inputField.text;
        Client.WriteMessage(json.ToJson());

        resboard.SetActive(true);
        hint.text = "请求发送中 ..";
    }

    public void AddRoom()
    {
        if(inputField.text == "") return;

        // Only digits pass. For example, "12a" shows the digits-only hint and sends nothing. Digit
        // strings beyond int range make int.Parse throw.
        if(!new Regex("^[0-9]*$").IsMatch(inputField.text))
        {
            resboard.SetActive(true);
            hint.text = "群号只能为数字";
            return; 
        }

        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_ADDRA;
        json["rid"] = int.Parse(inputField.text);
        Client.WriteMessage(json.ToJson());

        resboard.SetActive(true);
        hint.text = "请求发送中 ..";
    }
}
