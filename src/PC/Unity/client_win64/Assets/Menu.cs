/*
 * Top menu of the main scene. It shows the user's name, toggles the search and create panels so
 * that one is open at a time, and shows a connection alert when Client reports no connection. Exit
 * clears the user data, closes and reconnects the socket, and loads scene 0.
 */
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

public class Menu : MonoBehaviour
{
    public static Menu self;
    public GameObject searchbar;
    public GameObject conAlert;
    public GameObject createbar;
    public TextMeshProUGUI uname;

    // Start is called before the first frame update
    void Start()
    {
        self = this;
        conAlert.SetActive(false);
        uname.text = Client.userData["name"].ToString();
    }

    // Update is called once per frame
    void Update()
    {
        // Nothing here hides the alert again, so once it is shown it stays for the rest of this
        // scene.
        if(!Client.isConnect)
        {
            conAlert.SetActive(true);
        }
    }

    public void OnSearchClick()
    {
        searchbar.SetActive(true);
        createbar.SetActive(false);
    }

    public void OnCreateClick()
    {
        createbar.SetActive(true);
        searchbar.SetActive(false);
    }

    public void OnExitPress()
    {
        Client.userData.Clear();
        Client.client.socket.Close();
        Client.client.Connect();
        SceneManager.LoadScene(0);
    }
}
