/*
 * One chat bubble inside ChatView's message list. Each frame it compares the list width with the
 * bubble width. While the bubble is more than 100 units narrower, it sizes to its text. Otherwise
 * it is clamped to the list width minus 100, and its own height becomes the bubble height plus 40.
 * Clicking the icon opens the sender's profile the same way Member does.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class OneChat : MonoBehaviour
{
    public ContentSizeFitter contentSizeFitter;
    public RectTransform contentRect;
    public RectTransform bubbleRect;
    public RectTransform selfRect;
    public int id;
    public TextMeshProUGUI uname;
    public TextMeshProUGUI text;
    public Image icon;

    // Start is called before the first frame update
    void Start()
    {
        contentRect = transform.parent.GetComponent<RectTransform>();
    }

    // Update is called once per frame
    void Update()
    {
        // Example: list 800, bubble 750. Since 800 > 850 is false, the bubble is clamped to 700
        // wide and the text wraps.
        if(contentRect.rect.width > bubbleRect.rect.width + 100)
        {
            contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            return;
        }else
        {
            contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            bubbleRect.sizeDelta = new Vector2(contentRect.rect.width - 100,bubbleRect.sizeDelta.y);
            selfRect.sizeDelta = new Vector2(selfRect.rect.width,bubbleRect.sizeDelta.y+40);
        }
    }

    public void OnIconClick()
    {
        ChatView.self.information.SetActive(true);
        InformationBox.self.isFri = Client.userData["friList"].ContainsKey(id.ToString());
        InformationBox.self.id = id;
        InformationBox.self.Init();
    }
}
