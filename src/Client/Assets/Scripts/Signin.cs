/*
 * Runs the sign-in form: checks the account and password every frame, enables the button only for
 * legal input, and sends an ACT_SIGNIN request through Client. Client.ACKSignin answers by calling
 * SigninSuccess or SigninFailed. Success saves the account, and the password too when remember is
 * on, then loads scene 1. Tab and Enter come from PlayerInput, and the select callbacks keep
 * selectidx matched to the focused field.
 */
using System.Text.RegularExpressions;
using LitJson;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Signin : MonoBehaviour
{
    public static Signin self;
    public TMP_InputField account;
    public TMP_InputField password;
    public TextMeshProUGUI alerta;
    public TextMeshProUGUI alertb;
    public Button btn_signin;
    public GameObject signupForm;
    public GameObject alertform;
    public Toggle remember;

    /// <summary>
    /// Holds -1 when no field is selected, 0 for the account field and 1 for the password field;
    /// the Tab handling reads it.
    /// </summary>
    public int selectidx;
    Regex regex;
    bool isLegal;

    void Start()
    {
        self = this;
        selectidx = -1;
        btn_signin.interactable = false;
        alerta.gameObject.SetActive(false);
        alertb.gameObject.SetActive(false);

        // Matches the whole string against one character class of letters, digits, underscore and
        // the listed punctuation. An empty string also matches, so emptiness is checked
        // separately.
        regex = new Regex("^[`|~|!|@|#|$|%|^|&|*|(|)|_|\\-|=|+|\\||\\\\"+
            "|/|,|.|?|'| \" |:|;|\\{|\\[|\\]|\\}|<|>|a-zA-Z0-9_]*$");
        // Reads the keys written by OnRememberChange and SigninSuccess; the password is filled in
        // only when remember was on.
        remember.isOn = PlayerPrefs.GetInt("save_remember", 0) > 0;
        account.text = PlayerPrefs.GetString("save_account", "");
        if (remember.isOn)
            password.text = PlayerPrefs.GetString("save_password", "");

        // Relies on Client.es, which Client.Start sets.
        Client.es.SetSelectedGameObject(account.gameObject);
    }
	private void Update()
	{
        UpdateUI();
        ButtonCheck();
        
    }
    void ButtonCheck()
    {
        // Keys are handled only while scene 0 is active.
        if (SceneManager.GetActiveScene().buildIndex !=0)
            return;
        if (PlayerInput.instance.tab.Down)
        {
            // Tab swaps focus between the two fields only when one of them is selected.
            switch (selectidx)
            {
                case -1:
                    break;
                case 0:
                    selectidx = 1;
                    Client.es.SetSelectedGameObject(password.gameObject);
                    break;
                case 1:
                    selectidx = 0;
                    Client.es.SetSelectedGameObject(account.gameObject);
                    break;
               
                default:
                    break;
            }
        }
        if (PlayerInput.instance.enter.Down|| PlayerInput.instance.enter1.Down)
        {
            // OnSigninPress returns at once when the button is not interactable, so Enter sends
            // nothing for illegal input.
            OnSigninPress();
        }
       
    }
    void UpdateUI()
    {
        // An empty field makes the length product 0. Account "abc" with an empty password gives 3
        // * 0 = 0, so the button stays disabled and no alert is shown.
        isLegal = true;
        //security
        if (account.text.Length * password.text.Length == 0 || account.text.Length >20||
            !regex.IsMatch(password.text) || !regex.IsMatch(account.text))
        {
            isLegal = false;
        }

        // Both alerts are hidden first and shown again below only for problems in the current
        // text.
        alerta.gameObject.SetActive(false);
        alertb.gameObject.SetActive(false);

        if (!isLegal)//illegal
        {
            btn_signin.interactable = false;
            // The length alert wins; the illegal-character alert appears only for accounts of 20
            // characters or fewer.
            if (account.text.Length > 20)
            {
                alerta.text = "账号过长！";
                alerta.gameObject.SetActive(true);
            }
            else if(!regex.IsMatch(account.text))
            {
                alerta.text = "账号含有非法字符";
                alerta.gameObject.SetActive(true);
            }
            if (!regex.IsMatch(password.text))
            {
                alertb.text = "密码含有非法字符";
                alertb.gameObject.SetActive(true);
            }
        }
        else//can enter
        {
            btn_signin.interactable = true;
        }
    }
    public void OnRegisterClick()
    {
        signupForm.SetActive(true);
        gameObject.SetActive(false);
    }
    public void OnSigninPress()
    {
        if (!btn_signin.interactable)return;
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_SIGNIN;
        json["account"] = account.text;
        json["password"] = password.text;
        
        Client.WriteMessage(json.ToJson());
        btn_signin.interactable = false;
        // The button is disabled right after the request is sent, and EnableBtn is scheduled 3.5
        // seconds later.
        Invoke("EnableBtn", 3.5f);
    }

    void EnableBtn()
    {
        btn_signin.interactable = true;
    }

    public void SigninFailed()
    {
        alertform.SetActive(true);
    }

    public void SigninSuccess()
    {
        PlayerPrefs.SetString("save_account", account.text);

        if (remember.isOn)
        {
            PlayerPrefs.SetString("save_password", password.text);
        }
        // Loads the scene at build index 1; the Client object survives the load.
        SceneManager.LoadScene(1);
    }
    //remeber
    public void OnRememberChange()
    {
        // Turning remember off also clears any saved password.
        if (!remember.isOn)
        {
            PlayerPrefs.SetString("save_password", "");
        }
        PlayerPrefs.SetInt("save_remember", remember.isOn ? 1 : 0);
    }
    //account select & deselect
    public void OnAccountSelect()
    {
        // Keeps selectidx in sync for Tab; each deselect callback resets it to -1.
        selectidx = 0;
    }
    public void OnAccountDesSelect()
    {
        selectidx = -1;
    }
    //password select & deselect
    public void OnPasswordSelect()
    {
        selectidx = 1;
    }
    public void OnPasswordDesSelect()
    {
        selectidx = -1;
    }
}
