/*
 * Shows a reconnect box over the sign-in or sign-up form whenever Client reports no connection,
 * and blocks input to that form until Reconnect succeeds.
 */
using UnityEngine;
using UnityEngine.UI;
public class ConAlert : MonoBehaviour
{
    public CanvasGroup signin;
    public CanvasGroup signup;
    public GameObject box;
    public static ConAlert self;
    readonly byte[] beat = new byte[12];
    void Start()
    {
        self = this;
        box.SetActive(false);
    }

    // Update is called once per frame
    void Update()
    {
        // Checked every frame, so any failed read or write in Client brings up the box on the next
        // frame.
        if (!Client.isConnect)
        {
            Show();
        }

    }
    public void Show()
    {
        // The box is already up, so the form state is left unchanged.
        if (box.activeSelf)
            return;
        box.SetActive(true);
        // When the sign-in form is hidden, the sign-up form is the one disabled.
        if (signin.gameObject.activeSelf)
        {
            signin.interactable = false;
            signin.blocksRaycasts = false;
        }
        else
        {
            signup.interactable = false;
            signup.blocksRaycasts = false;
        }
    }
    public void Reconnect()
    {
        // After a success, Client.Update sees isConnect true with no live receive thread and
        // starts a new one.
        if (Client.client.Connect())
        {
            Client.isConnect = true;
            box.SetActive(false);
            if (signin.gameObject.activeSelf)
            {
                signin.interactable = true;
                signin.blocksRaycasts = true;
            }
            else
            {
                signup.interactable = true;
                signup.blocksRaycasts = true;
            }
        }
            

    }
}
