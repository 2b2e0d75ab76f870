using UnityEngine;
using TMPro;

/// <summary>
/// Shows the open room's id. It is read once in Start, so the room must already be set when this is
/// instantiated.
/// </summary>
public class RoomMessage : MonoBehaviour
{
    public TextMeshProUGUI rid;
    // Start is called before the first frame update
    void Start()
    {
        rid.text = ChatView.self.id.ToString();
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
