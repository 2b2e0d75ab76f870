/*
 * Room creation panel: CreateRoom sends the entered name through Client and opens the result board
 * with a pending hint, which ResBoardClose hides.
 */
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using TMPro;

public class Createbar : MonoBehaviour
{
    public static Createbar self;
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

    public void CreateRoom()
    {
        // An empty name sends nothing and leaves the result board closed.
        if(inputField.text == "") return;

        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_CREATER;
        json["name"] = inputField.text;
        Client.WriteMessage(json.ToJson());

        resboard.SetActive(true);
        hint.text = "创建中 ..";
    }
}
